#!/usr/bin/env python3
"""Stand-in for the launcher's update server, which is not here: a static HTTP
server on 127.0.0.1. Usage: update_server.py PORT FOLDER

FOLDER holds files/ (the published game folder with the hash.json that the
launcher's -hash writes there) and spgame_data/announce.txt. A request may carry
the path alone or the whole URL, as sent to a proxy: that is how the launcher's
fixed AnnouncementUrl reaches this server (http_proxy=http://127.0.0.1:PORT)."""
import functools
import sys
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit


class Handler(SimpleHTTPRequestHandler):
    def do_GET(self):
        self.path = urlsplit(self.path).path
        super().do_GET()


port, folder = int(sys.argv[1]), sys.argv[2]
ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=folder)).serve_forever()
