#!/usr/bin/env python3
"""Licence-server stand-in: the product's licence service can't be reached from here.

Answers every request with 200 and a refusal in the shape ApiClient.ParseControlResponse reads:
a message that no licence was found and an empty value, never a module marker and never the
inactive-customer message. The service then runs as its free version.
Usage: python3 licence_server.py [port]   (default 80)
"""
import http.server
import json
import sys

REFUSAL = json.dumps({"message": "Lisans bulunamadı.", "value": ""}).encode("utf-8")


class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(REFUSAL)))
        self.end_headers()
        self.wfile.write(REFUSAL)

    do_GET = do_POST = answer


port = int(sys.argv[1]) if len(sys.argv) > 1 else 80
print("Licence-server stand-in listening on port %d" % port, flush=True)
http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
