#!/usr/bin/env python3
"""Stand-in for the publisher's web server at https://telredor.example/, which cannot be had here.

Serves one folder as the site's root over HTTPS on 127.0.0.1, with a Content-Type by extension.
Files under a channel's files/ are sent at QUANERA_FEED_RATE bytes a second (2 MB/s unless set,
0 for no limit), so a few MB of stand-in game take long enough to watch and to pause.
Usage: server.py ROOT CERT KEY PORT PIDFILE (feed.sh up runs it).
"""
import functools
import http.server
import os
import ssl
import sys
import time

TYPES = {".jpg": "image/jpeg", ".jpeg": "image/jpeg", ".png": "image/png", ".json": "application/json"}
RATE = int(os.environ.get("QUANERA_FEED_RATE", 2 * 1024 * 1024))


class Handler(http.server.SimpleHTTPRequestHandler):
    def guess_type(self, path):
        return TYPES.get(os.path.splitext(path)[1].lower(), "application/octet-stream")

    def list_directory(self, path):
        self.send_error(404)
        return None

    def copyfile(self, source, target):
        if RATE <= 0 or "/files/" not in self.path:
            return super().copyfile(source, target)
        # Ten slices a second at the set rate.
        while chunk := source.read(max(1, RATE // 10)):
            target.write(chunk)
            time.sleep(0.1)


def main():
    root, cert, key, port, pidfile = sys.argv[1:6]
    server = http.server.ThreadingHTTPServer(("127.0.0.1", int(port)), functools.partial(Handler, directory=root))
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    with open(pidfile, "w") as out:
        out.write(str(os.getpid()))
    server.serve_forever()


if __name__ == "__main__":
    main()
