# Stand-in for the RaldeRex API, for local runs and tests only; not the real service.
# Answers GET .../clients/info: 200 {"status": "success"} when the X-API-Token header
# is one of the comma-separated tokens in STUB_TOKENS, otherwise 401.
# Usage: STUB_TOKENS=a,b python3 stubs/api_server.py <port>
import os
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

TOKENS = {t for t in os.environ.get("STUB_TOKENS", "").split(",") if t}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if not self.path.split("?")[0].endswith("/clients/info"):
            self.send_error(404)
        elif self.headers.get("X-API-Token") in TOKENS:
            body = b'{"status": "success"}'
            self.send_response(200)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)
        else:
            self.send_error(401)


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
