#!/usr/bin/env python3
"""Stand-in for the CWOE guest service, the peer of the panel's HostedGuestClient025
(guest mode). It serves the grant -> join -> view steps under /cwoe/guest/v1 over HTTPS on
loopback and computes nothing: it hands out fixed tokens and a fixed view of the managed realm.

Usage: guest_service.py PORT CERTDIR
  Makes a self-signed certificate for 127.0.0.1/localhost in CERTDIR/guest.crt (+ guest.key)
  and serves https://127.0.0.1:PORT/. Start the panel with
    CWOE_GUEST_ORIGIN=https://127.0.0.1:PORT  SSL_CERT_FILE=CERTDIR/guest.crt
  so that only the panel's process trusts the certificate."""
import json, os, ssl, subprocess, sys
from http.server import HTTPServer, BaseHTTPRequestHandler

PREFIX = "/cwoe/guest/v1/"
AUDIENCE = "urn:cwoe:managed-realm:v1"
EXPIRES = "2099-01-01T00:00:00+00:00"
sessions = {}


class Guest(BaseHTTPRequestHandler):
    def reply(self, code, body=None):
        data = json.dumps(body).encode() if body is not None else b""
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def view(self, world):
        return {"guest": "guest-1", "realm": "cwoe-custom", "site": "CWOE guest stand-in", "seed": 1234,
                "x": 32768, "y": 32768, "nearby": ["stand-in villager"], "worldType": world, "otherPlayers": []}

    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length", "0")))
        data = b""
        while (size := int(self.rfile.readline().split(b";")[0], 16)) > 0:
            data += self.rfile.read(size)
            self.rfile.readline()
        self.rfile.readline()
        return data

    def do_POST(self):
        body = json.loads(self.read_body() or b"{}")
        if body.get("audience") != AUDIENCE:
            return self.reply(403)
        if self.path == PREFIX + "grant":
            return self.reply(200, {"token": "grant-1", "expires": EXPIRES})
        if self.path == PREFIX + "join" and body.get("grant") == "grant-1":
            token = "session-%d" % (len(sessions) + 1)
            sessions[token] = body.get("worldType", "normal")
            return self.reply(200, {"gameSession": {"token": token, "expires": EXPIRES},
                                    "view": self.view(sessions[token])})
        self.reply(404)

    def do_GET(self):
        token = self.headers.get("Authorization", "").removeprefix("Bearer ")
        if self.path == PREFIX + "view" and token in sessions:
            return self.reply(200, self.view(sessions[token]))
        self.reply(401)


if __name__ == "__main__":
    port, certdir = int(sys.argv[1]), sys.argv[2]
    os.makedirs(certdir, exist_ok=True)
    crt, key = os.path.join(certdir, "guest.crt"), os.path.join(certdir, "guest.key")
    if not os.path.exists(crt):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30",
                        "-keyout", key, "-out", crt, "-subj", "/CN=127.0.0.1",
                        "-addext", "subjectAltName=IP:127.0.0.1,DNS:localhost"],
                       check=True, capture_output=True)
    server = HTTPServer(("127.0.0.1", port), Guest)
    tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    tls.load_cert_chain(crt, key)
    server.socket = tls.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
