#!/usr/bin/env python3
# Stand-in for the game's update server, part 2: serves the folder that generate.py built over HTTP
# on 127.0.0.1, and accepts and closes TCP connections on the game ports that the launcher pings
# (10001 Frontier, 10002 Crimson). A '\' in a request path, also as %5C, is taken as '/', and
# empty path segments are ignored, as the launcher builds URLs as root + folder + "\" + zip.
# Usage: server.py --root DIR [--port 8080] [--ping-ports 10001,10002]
import argparse, http.server, os, socket, sys, threading, urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        path = urllib.parse.unquote(path.split("?", 1)[0].split("#", 1)[0]).replace("\\", "/")
        parts = [p for p in path.split("/") if p and p not in (".", "..")]
        return os.path.join(self.server.root, *parts)

    def list_directory(self, path):
        self.send_error(404)


def ping_listener(port):
    try:
        s = socket.socket()
        s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        s.bind(("127.0.0.1", port))
        s.listen(16)
    except OSError as e:
        print("ping port %d: %s" % (port, e), file=sys.stderr)
        return
    while True:
        conn, _ = s.accept()
        conn.close()


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--root", required=True)
    ap.add_argument("--port", type=int, default=8080)
    ap.add_argument("--ping-ports", default="10001,10002")
    a = ap.parse_args()
    for p in filter(None, a.ping_ports.split(",")):
        threading.Thread(target=ping_listener, args=(int(p),), daemon=True).start()
    httpd = http.server.ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    httpd.root = os.path.abspath(a.root)
    print("serving %s on http://127.0.0.1:%d/" % (httpd.root, httpd.server_address[1]), flush=True)
    httpd.serve_forever()


if __name__ == "__main__":
    main()
