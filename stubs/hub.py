#!/usr/bin/env python3
# Stand-in for the loader's hub server (Hub.Base): serves /loader/latest and the installer on 127.0.0.1.
# The manifest has no "sig": the publisher's signing key is not rebuilt, so the loader refuses it (Hub.ErrSig).
# Usage: python3 stubs/hub.py <port> <installer file> <version>
import hashlib, json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

port, path, version = int(sys.argv[1]), sys.argv[2], sys.argv[3]
name = os.path.basename(path)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/loader/latest":
            with open(path, "rb") as f:
                sha = hashlib.sha256(f.read()).hexdigest()
            url = "http://127.0.0.1:%d/dl/%s" % (port, name)
            self.answer(json.dumps({"version": version, "url": url, "sha256": sha}).encode(), "application/json")
        elif self.path == "/dl/" + name:
            with open(path, "rb") as f:
                self.answer(f.read(), "application/octet-stream")
        else:
            self.send_error(404)

    def answer(self, body, kind):
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
