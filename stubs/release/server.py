#!/usr/bin/env python3
"""Stand-in for the release site that Help > Check for updates reads (https://updates.example/downloads/).

Serves over HTTPS, with no redirects, /downloads/TunaLogViewerSetup.exe from the file it is given and
/downloads/viewer-release.json computed from that file, read afresh on each request, and the version
it is given. setup.sh points updates.example at this machine and makes the certificate.
Usage: server.py INSTALLER VERSION
"""
import hashlib
import http.server
import json
import ssl
import sys

installer, version = sys.argv[1], sys.argv[2]


class Release(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        with open(installer, "rb") as f:
            data = f.read()
        if self.path == "/downloads/TunaLogViewerSetup.exe":
            body = data
        elif self.path == "/downloads/viewer-release.json":
            body = json.dumps({"version": version, "sha256": hashlib.sha256(data).hexdigest(), "bytes": len(data)}).encode()
        else:
            return self.send_error(404)
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Release)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain("/usr/local/share/ca-certificates/updates.example.crt", "/etc/ssl/private/updates.example.key")
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
