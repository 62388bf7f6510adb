#!/usr/bin/env python3
# Stand-in for the update server that Form1 reads launcher.xml and the listed files from.
# Serves FOLDER over HTTP on 127.0.0.1 by the URL's path, also when the request line carries
# the whole URL, as a client that goes through http_proxy sends it. Prints the port it listens on.
# Usage: update_server.py FOLDER [PORT]
import functools, http.server, sys, urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        return super().translate_path(urllib.parse.urlsplit(path).path)


server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 0),
                                         functools.partial(Handler, directory=sys.argv[1]))
print(server.server_address[1], flush=True)
server.serve_forever()
