#!/usr/bin/env python3
"""Stand-in for PayPal: sends Instant Payment Notifications and answers their verification.

POST /send with the fields of a notification posts them, in their order, to the notify URL and
remembers them; it answers with the notify URL's status and page. POST /cgi-bin/webscr answers
VERIFIED when the post is cmd=_notify-validate followed by the fields of a notification that was
sent, else INVALID.

usage: paypal.py PORT NOTIFY_URL
"""
import http.server
import sys
import urllib.error
import urllib.parse
import urllib.request

NOTIFY_URL = None
SENT = []


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        fields = urllib.parse.parse_qsl(body, keep_blank_values=True)
        if self.path == "/send":
            SENT.append(fields)
            request = urllib.request.Request(NOTIFY_URL, urllib.parse.urlencode(fields).encode("utf-8"))
            try:
                with urllib.request.urlopen(request, timeout=120) as response:
                    self.answer(response.status, response.read())
            except urllib.error.HTTPError as e:
                self.answer(e.code, e.read())
        elif self.path == "/cgi-bin/webscr":
            valid = fields[:1] == [("cmd", "_notify-validate")] and fields[1:] in SENT
            self.answer(200, b"VERIFIED" if valid else b"INVALID")
        else:
            self.answer(404, b"")

    def answer(self, status, data):
        self.send_response(status)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def main():
    global NOTIFY_URL
    port, NOTIFY_URL = int(sys.argv[1]), sys.argv[2]
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("PayPal stand-in on 127.0.0.1:%d notifying %s" % (port, NOTIFY_URL), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
