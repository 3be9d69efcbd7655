#!/usr/bin/env python3
"""Stand-in for a bucket's public read address: serves GET /<bucket>/<key> on 127.0.0.1:8765 from
the OSS stand-in's store (OSS_STUB_ROOT), where each object is a file named by its escaped key."""
import mimetypes, os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import quote, unquote, urlsplit


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        bucket, _, key = unquote(urlsplit(self.path).path).lstrip("/").partition("/")
        path = os.path.join(os.environ["OSS_STUB_ROOT"], bucket, quote(key, safe=""))
        if not key or not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as f:
            data = f.read()
        self.send_response(200)
        self.send_header("Content-Type", mimetypes.guess_type(key)[0] or "application/octet-stream")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


ThreadingHTTPServer(("127.0.0.1", 8765), Handler).serve_forever()
