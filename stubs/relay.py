#!/usr/bin/env python3
"""STAND-IN for the outside relay server, for tests on this machine only (loopback, no TLS).

    python3 stubs/relay.py PORT        ->  CZ_RELAY=http://127.0.0.1:PORT/cz

GET  /cz/health                 "ok"
POST /cz/pc/poll                X-CZ-Id/X-CZ-Secret (first secret per id wins, else 403); X-CZ-Hello answers at once;
                                otherwise waits up to 40 s for a job {rid, method, path, query, headers, ip, base} (200) or 204
GET  /cz/pc/body/<rid>          the waiting client's request body
POST /cz/pc/reply/<rid>         chunked raw HTTP response, streamed to the waiting client unchanged
any  /cz/d/<relayId>/<rest>     becomes a job for that id's pollers
"""
import json, queue, sys, threading, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

secrets, jobs, waiting, lock = {}, {}, {}, threading.Lock()


def q(rid):
    with lock:
        return jobs.setdefault(rid, queue.Queue())


class H(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *a):
        pass

    def small(self, code, body=b"", ctype="text/plain"):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        n = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(n) if n else b""

    def chunks(self):
        if "chunked" not in (self.headers.get("Transfer-Encoding") or "").lower():
            b = self.body()
            if b:
                yield b
            return
        while True:
            n = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
            if n == 0:
                while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                    pass
                return
            yield self.rfile.read(n)
            self.rfile.readline()

    def handle_one(self):
        path, _, query = self.path.partition("?")
        if path == "/cz/health":
            return self.small(200, b"ok")
        if path.startswith("/cz/pc/"):
            return self.pc(path[len("/cz/pc/"):])
        if path.startswith("/cz/d/"):
            return self.phone(path, query)
        self.small(404, b"not found")

    do_GET = do_POST = do_PUT = do_DELETE = do_HEAD = do_OPTIONS = lambda self: self.handle_one()

    def pc(self, what):
        pid, sec = self.headers.get("X-CZ-Id") or "", self.headers.get("X-CZ-Secret") or ""
        with lock:
            ok = pid and secrets.setdefault(pid, sec) == sec
        if not ok:
            self.body()
            return self.small(403, b"bad secret")
        if what == "poll":
            self.body()
            if self.headers.get("X-CZ-Hello"):
                return self.small(204)
            try:
                job = q(pid).get(timeout=40)
            except queue.Empty:
                return self.small(204)
            try:
                self.small(200, json.dumps(job).encode(), "application/json")
            except OSError:
                q(pid).put(job)  # the poller went away: give the job to another one
            return
        kind, _, rid = what.partition("/")
        w = waiting.get(rid)
        if w is None:
            self.body()
            return self.small(404, b"no such request")
        if kind == "body":
            return self.small(200, w["body"], "application/octet-stream")
        if kind == "reply":
            w["started"].set()
            try:
                for c in self.chunks():
                    try:
                        w["out"].write(c)
                    except OSError:
                        pass
                w["out"].flush()
            finally:
                w["done"].set()
            return self.small(200, b"ok")
        self.small(404)

    def phone(self, path, query):
        rest = path[len("/cz/d/"):]
        rid_pc, _, sub = rest.partition("/")
        rid = uuid.uuid4().hex
        w = {"body": self.body(), "out": self.wfile, "started": threading.Event(), "done": threading.Event()}
        waiting[rid] = w
        hs = {k: v for k, v in self.headers.items()}
        q(rid_pc).put({"rid": rid, "method": self.command, "path": "/" + sub, "query": query, "headers": hs,
                       "ip": self.client_address[0], "base": "/cz/d/" + rid_pc + "/"})
        try:
            if not w["started"].wait(30):
                return self.small(504, "그 PC 가 응답하지 않아요".encode())
            w["done"].wait(3600)
            self.close_connection = True  # the PC's reply says Connection: close
        finally:
            waiting.pop(rid, None)


if __name__ == "__main__":
    srv = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), H)
    srv.daemon_threads = True
    print(srv.server_address[1], flush=True)
    srv.serve_forever()
