# Stand-in for the mail provider: takes mail only over STARTTLS, takes any login, and keeps each mail in a Maildir.
# TLS 1.0 with its ciphers is let in, as it is all that Mono's SmtpClient offers.
# Usage: mail_server.py PORT CERTFILE KEYFILE MAILDIR
import asyncio
import ssl
import sys

from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import SMTP, AuthResult

port, certfile, keyfile, maildir = sys.argv[1:]
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.minimum_version = ssl.TLSVersion.TLSv1
context.set_ciphers("DEFAULT:@SECLEVEL=0")
context.load_cert_chain(certfile, keyfile)
handler = Mailbox(maildir)
loop = asyncio.new_event_loop()
loop.run_until_complete(loop.create_server(
    lambda: SMTP(handler, tls_context=context, require_starttls=True, loop=loop,
                 authenticator=lambda server, session, envelope, mechanism, auth_data: AuthResult(success=True)),
    "127.0.0.1", int(port)))
loop.run_forever()
