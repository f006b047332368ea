#!/usr/bin/env bash
# ./run.sh start  installs what is missing, builds, and serves Back end on http://127.0.0.1:8080
#                 with all it needs (MariaDB, the SQL Server, SMTP and SMS stand-ins) until stopped.
# ./run.sh test   starts the same in the background, then builds and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD
run=$root/.run
ready="http://127.0.0.1:8080/Service1.svc/CreateToken?Userid="  # answers fail_null once the service runs

install() {
    local packages="mono-runtime mono-fastcgi-server4 libmono-system-servicemodel-web4.0-cil libmono-system-data4.0-cil nginx mariadb-server python3-aiosmtpd openssl curl"
    if ! dpkg -s $packages > /dev/null 2>&1; then
        apt-get update -q
        DEBIAN_FRONTEND=noninteractive apt-get install -y -q $packages
    fi
}

wait_for() { # command... : retries it for up to two minutes
    for _ in $(seq 240); do "$@" > /dev/null 2>&1 && return 0; sleep 0.5; done
    echo "gave up waiting for: $*" >&2
    return 1
}

start() {
    install
    dotnet build src -nologo -v q
    dotnet build stubs/SqlServer -nologo -v q -o "$run/sqlserver"
    mkdir -p "$run/log"
    trap 'kill $(jobs -p) 2> /dev/null; wait' EXIT
    trap 'exit 0' TERM INT

    [ -d "$run/mariadb" ] || mariadb-install-db --datadir="$run/mariadb" --user=root --auth-root-authentication-method=normal > "$run/log/mariadb-install.log"
    mariadbd --datadir="$run/mariadb" --socket="$run/mysqld.sock" --skip-networking --user=root > "$run/log/mariadb.log" 2>&1 &
    wait_for mariadb -S "$run/mysqld.sock" -uroot -e "SELECT 1"
    mariadb -S "$run/mysqld.sock" -uroot < db/schema.sql

    dotnet "$run/sqlserver/SqlServer.dll" 14330 "Server=$run/mysqld.sock;Protocol=Unix;User ID=root" > "$run/log/sqlserver.log" 2>&1 &

    # The mail server takes mail only over STARTTLS, with a certificate for localhost made here that Mono is told to trust.
    if [ ! -f "$run/smtp-cert.pem" ]; then
        openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost -addext subjectAltName=DNS:localhost \
            -keyout "$run/smtp-key.pem" -out "$run/smtp-cert.pem" 2> /dev/null
    fi
    local trust=~/.config/.mono/new-certs/Trust
    mkdir -p "$trust"
    cp "$run/smtp-cert.pem" "$trust/$(openssl x509 -hash -noout -in "$run/smtp-cert.pem").0"
    /usr/bin/python3 stubs/mail_server.py 2525 "$run/smtp-cert.pem" "$run/smtp-key.pem" "$run/mail" > "$run/log/smtp.log" 2>&1 &
    /usr/bin/python3 stubs/sms_gateway.py 8025 "$run/sms.log" > "$run/log/sms.log" 2>&1 &

    # A throwaway service-account key, in place of the real one, that the storage links are signed with.
    local key=src/northwind-software-management-firebase-adminsdk.json
    if [ ! -f "$key" ]; then
        openssl genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out "$run/storage-key.pem" 2> /dev/null
        /usr/bin/python3 -c 'import json, sys; print(json.dumps({"type": "service_account", "project_id": "lornerex-local",
            "private_key_id": "local", "private_key": open(sys.argv[1]).read(), "client_id": "1",
            "client_email": "downloads@lornerex-local.iam.gserviceaccount.com", "token_uri": "https://oauth2.googleapis.com/token"}))' \
            "$run/storage-key.pem" > "$key"
    fi

    sed "s|@ROOT@|$root|g; s|@RUN@|$run|g" nginx.conf > "$run/nginx.conf"
    fastcgi-mono-server4 /applications=/:"$root/src" /socket=tcp:127.0.0.1:9000 > "$run/log/fastcgi.log" 2>&1 &
    nginx -c "$run/nginx.conf" &
    wait_for curl -sf "$ready"
    echo "Back end serves http://127.0.0.1:8080/Service1.svc"
    wait
}

case "${1:-}" in
    start) start ;;
    test)
        "$0" start &
        trap 'kill $! 2> /dev/null; wait' EXIT
        wait_for curl -sf "$ready"
        dotnet test tests -nologo
        ;;
    *) echo "usage: $0 start|test" >&2; exit 2 ;;
esac
