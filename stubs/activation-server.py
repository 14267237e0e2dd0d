# Stand-in for the licence server: it always refuses. Usage: python3 stubs/activation-server.py [PORT] (default 8047).
"""Reads the JSON request that the installer posts and answers in the schema that
OnlineActivationReceipt.ReadSignature reads, with a status that is not success and no signature."""
import json, sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        payload = {name: request.get(name) for name in ("product", "license_id", "machine")}
        body = json.dumps({"activation_schema": "silhouette-year-v1", "status": "refused",
                           "license_data": {"payload": payload}}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("localhost", int(sys.argv[1]) if len(sys.argv) > 1 else 8047), Handler).serve_forever()
