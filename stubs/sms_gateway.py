# Stand-in for the SMS gateway that GetOtp posts to: it takes the form post (apikey, numbers,
# message, sender), appends it as one JSON line to a file, and answers a JSON status.
# Usage: python3 sms_gateway.py PORT FILE
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs

port, messages = int(sys.argv[1]), sys.argv[2]


class Gateway(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers["Content-Length"])).decode()
        form = {name: values[0] for name, values in parse_qs(body).items()}
        with open(messages, "a") as f:
            f.write(json.dumps(form) + "\n")
        numbers = form.get("numbers", "").split(",")
        answer = json.dumps({"status": "success", "num_messages": len(numbers), "numbers": numbers,
                             "sender": form.get("sender", "")}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(answer)))
        self.end_headers()
        self.wfile.write(answer)


HTTPServer(("127.0.0.1", port), Gateway).serve_forever()
