#!/usr/bin/env python3
"""Stand-in for the ILS Authentication Server: receives the calls of AuthenticationService
(POST /SetAuthenticationLimits, /SetAuthenticationData, /SetExpiryDate, each a form with the key and
its values) and keeps, for each key, what they set in FOLDER/KEY.txt, one "Method.name=value" a line.

usage: authserver.py PORT FOLDER
"""
import http.server
import os
import re
import sys
import threading
import urllib.parse

FOLDER = "."
METHODS = ("SetAuthenticationLimits", "SetAuthenticationData", "SetExpiryDate")
LOCK = threading.Lock()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        method = self.path.strip("/")
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        values = dict(urllib.parse.parse_qsl(body, keep_blank_values=True))
        key = values.pop("key", "")
        if method not in METHODS or not key:
            self.answer(400, b"unknown call")
            return
        path = os.path.join(FOLDER, re.sub(r"[^\w-]", "_", key) + ".txt")
        with LOCK:
            kept = {}
            if os.path.exists(path):
                with open(path) as f:
                    kept = dict(line.rstrip("\n").split("=", 1) for line in f if "=" in line)
            kept.update(("%s.%s" % (method, name), value) for name, value in values.items())
            with open(path, "w") as f:
                f.writelines("%s=%s\n" % item for item in sorted(kept.items()))
        self.answer(200, b"OK")

    def answer(self, status, data):
        self.send_response(status)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def main():
    global FOLDER
    port, FOLDER = int(sys.argv[1]), sys.argv[2]
    os.makedirs(FOLDER, exist_ok=True)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("Authentication Server stand-in on 127.0.0.1:%d, keys in %s" % (port, FOLDER), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
