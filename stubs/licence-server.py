#!/usr/bin/env python3
"""Stand-in for the licence server: an HTTP server on 127.0.0.1 that refuses every activation.

The program posts {"key", "device", "app_version"} to config.json's ActivationUrl; this answers
{"ok":false,"error":"invalid"} to each request, so no key is ever activated.
Port: PHONEKVM_LICENCE_PORT (default 47811).
"""
import http.server
import json
import os


class Refuse(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        request = json.loads(self.rfile.read(length) or b"{}")
        self.log_message("activation refused for key %s", request.get("key"))
        body = json.dumps({"ok": False, "error": "invalid"}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


port = int(os.environ.get("PHONEKVM_LICENCE_PORT", "47811"))
http.server.ThreadingHTTPServer(("127.0.0.1", port), Refuse).serve_forever()
