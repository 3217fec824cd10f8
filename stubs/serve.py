#!/usr/bin/env python3
"""Stand-in web service on 127.0.0.1 for two outside sites that can't be reached here:
the tools download site (GET /tools/ lists the tool archives in the folder given as the
first argument, GET /tools/<name> serves one) and the external-address service (GET /ip
answers the caller's address as plain text). Usage: serve.py FOLDER [PORT] (default 8500)."""
import functools, http.server, sys


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        if self.path.split("?")[0] == "/ip":
            body = self.client_address[0].encode()
            self.send_response(200)
            self.send_header("Content-Type", "text/plain")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)
        elif self.path.startswith("/tools/"):
            self.path = self.path[len("/tools"):]
            super().do_GET()
        else:
            self.send_error(404)


folder = sys.argv[1]
port = int(sys.argv[2]) if len(sys.argv) > 2 else 8500
server = http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=folder))
server.serve_forever()
