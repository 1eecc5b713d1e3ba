#!/usr/bin/env python3
"""Stand-in for the realm portal, its API and CDN, and the realm's port (one small server).

HTTPS on 443 and plain HTTP on 80 for every host name (setup.sh points them at 127.0.0.1), and a
TCP listener on the realm port 1119 that accepts connections and holds them until the peer closes.
Each GET goes to the modules below in turn (contract: common.py); a module whose file is missing
is skipped. A signed reply is also served at path + ".sig". File replies honour Range: bytes=N-.
Usage: python3 server.py [--content DIR] [--cert FILE --key FILE] [--https-port N --http-port N --realm-port N]
"""
import argparse
import importlib
import os
import shutil
import socket
import ssl
import sys
import threading
import traceback
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
sys.path.insert(0, HERE)
import signing  # noqa: E402
from common import Reply  # noqa: E402

MODULES = [importlib.import_module(m) for m in ["portal", "cdn", "addons", "launcher_update", "client_manifest"]
           if os.path.isfile(os.path.join(HERE, m + ".py"))]
PKI = "/var/lib/norsatra-stubs"


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    content = None
    scheme = "https"

    def route(self, path, query):
        base = self.scheme + "://" + (self.headers.get("Host") or "localhost")
        for m in MODULES:
            r = m.handle(path, query, self.content, base)
            if r is not None:
                return r
        return None

    def do_GET(self):
        try:
            u = urllib.parse.urlsplit(self.path)
            path = urllib.parse.unquote(u.path)
            query = {k: v[0] for k, v in urllib.parse.parse_qs(u.query, keep_blank_values=True).items()}
            r = self.route(path, query)
            if r is None and path.endswith(".sig"):
                r = self.route(path[:-4], query)
                if r is not None and r.status == 200 and r.signed:
                    data = r.body if r.file is None else open(r.file, "rb").read()
                    r = signing_reply(data)
                else:
                    r = None
            if r is None:
                self.send_body(404, "text/plain", b"not found")
            elif r.file is not None:
                self.send_file(r)
            else:
                self.send_body(r.status, r.ctype, r.body)
        except (BrokenPipeError, ConnectionResetError, ssl.SSLError):
            pass
        except Exception:
            traceback.print_exc()
            self.send_body(500, "text/plain", b"server error")

    def send_body(self, status, ctype, body):
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def send_file(self, r):
        size = os.path.getsize(r.file)
        start, status = 0, 200
        rng = self.headers.get("Range", "")
        if rng.startswith("bytes="):
            first, _, last = rng[6:].split(",")[0].partition("-")
            start = int(first or 0)
            if start >= size:
                self.send_response(416)
                self.send_header("Content-Range", "bytes */%d" % size)
                self.send_header("Content-Length", "0")
                self.end_headers()
                return
            status = 206
        end = size - 1
        if status == 206 and last:
            end = min(end, int(last))
        self.send_response(status)
        self.send_header("Content-Type", r.ctype)
        self.send_header("Content-Length", str(end - start + 1))
        self.send_header("Accept-Ranges", "bytes")
        if status == 206:
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, end, size))
        self.end_headers()
        with open(r.file, "rb") as f:
            f.seek(start)
            left = end - start + 1
            while left > 0:
                chunk = f.read(min(65536, left))
                if not chunk:
                    break
                self.wfile.write(chunk)
                left -= len(chunk)


def signing_reply(data):
    return Reply(200, "text/plain; charset=utf-8", signing.sign(data).encode("ascii"))


def serve(port, handler, ctx=None):
    srv = ThreadingHTTPServer(("0.0.0.0", port), handler)
    srv.daemon_threads = True
    if ctx is not None:
        srv.socket = ctx.wrap_socket(srv.socket, server_side=True, do_handshake_on_connect=False)
    threading.Thread(target=srv.serve_forever, daemon=True).start()


def hold(conn):
    """Keeps a realm connection open until the peer closes it."""
    try:
        while conn.recv(4096):
            pass
    except OSError:
        pass
    conn.close()


def realm(port):
    s = socket.create_server(("0.0.0.0", port))
    while True:
        conn, _ = s.accept()
        threading.Thread(target=hold, args=(conn,), daemon=True).start()


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--content", default=os.path.join(HERE, "content"))
    ap.add_argument("--cert", default=os.path.join(PKI, "server.crt"))
    ap.add_argument("--key", default=os.path.join(PKI, "server.key"))
    ap.add_argument("--https-port", type=int, default=443)
    ap.add_argument("--http-port", type=int, default=80)
    ap.add_argument("--realm-port", type=int, default=1119)
    a = ap.parse_args()
    content = os.path.abspath(a.content)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(a.cert, a.key)
    serve(a.https_port, type("Https", (Handler,), {"content": content, "scheme": "https"}), ctx)
    serve(a.http_port, type("Http", (Handler,), {"content": content, "scheme": "http"}))
    print("stand-in server: https :%d, http :%d, realm :%d, content %s, modules %s" % (
        a.https_port, a.http_port, a.realm_port, content, [m.__name__ for m in MODULES]), flush=True)
    realm(a.realm_port)


if __name__ == "__main__":
    main()
