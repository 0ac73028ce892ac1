#!/usr/bin/env python3
"""STAND-IN for the update feed, for tests on this machine only (loopback, no TLS).

    python3 stubs/feed.py PORT [VERSION]   ->  CZ_UPDATE=http://127.0.0.1:PORT/garrario.json

Builds a test package zip in memory (찾아줌/업데이트표시.txt, 찾아줌/bin/Garrario.exe, 찾아줌/run.ps1) and serves
/garrario.json  {version, url, sha256} with the zip's real SHA-256,
/bad.json       the same zip with a wrong hash,
/garrario-test.zip  the zip itself.
"""
import hashlib, io, json, sys, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ver = sys.argv[2] if len(sys.argv) > 2 else "9.9.9"
buf = io.BytesIO()
with zipfile.ZipFile(buf, "w") as z:
    z.writestr("찾아줌/업데이트표시.txt", "새 판 " + ver)
    z.writestr("찾아줌/bin/Garrario.exe", b"MZ test")
    z.writestr("찾아줌/run.ps1", "# test launcher " + ver)
pkg = buf.getvalue()
sha = hashlib.sha256(pkg).hexdigest()
files = {
    "/garrario.json": json.dumps({"version": ver, "url": "/garrario-test.zip", "sha256": sha}).encode(),
    "/bad.json": json.dumps({"version": ver, "url": "/garrario-test.zip", "sha256": "0" * 64}).encode(),
    "/garrario-test.zip": pkg,
}


class H(BaseHTTPRequestHandler):
    def log_message(self, *a):
        pass

    def do_GET(self):
        b = files.get(self.path.split("?")[0])
        self.send_response(200 if b else 404)
        self.send_header("Content-Length", str(len(b or b"")))
        self.end_headers()
        self.wfile.write(b or b"")


if __name__ == "__main__":
    srv = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), H)
    print(srv.server_address[1], flush=True)
    srv.serve_forever()
