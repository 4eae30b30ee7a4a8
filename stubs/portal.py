#!/usr/bin/env python3
"""Stand-in for the account portal, the maker's own HTTPS server, which cannot be had here.

Serves https://localhost:PORT (--port, default 8443) with a self-signed certificate for localhost,
made on the first start as portal.crt and portal.key beside this file, each with a subject of its
own, so that a trust store indexed by subject never takes it for an earlier one. --trust makes it
and adds it to this machine's trusted certificates (update-ca-certificates, which Mono's key store
follows).
Accounts come from --user NAME:PASSWORD, repeatable; the rest is kept in memory:
  POST /api/sign-in {username, password} -> {token, toml}; 401 for a wrong name or password.
       The TOML gives each sign-in the next loopback address, 127.0.0.2 upwards, and the
       network name and secret of the account.
  GET /api/hosts -> {"hosts": [{host_id, mesh_name, certificate_sha256}]}
  POST /api/hosts {host_id, mesh_name, certificate_sha256}: adds or replaces that host_id
  DELETE /api/hosts/ID
  POST /api/revoke: the token stops working.
Every call but sign-in needs Authorization: Bearer TOKEN, else 401.
"""
import argparse, json, os, secrets, shutil, ssl, subprocess, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
CERTIFICATE, KEY = os.path.join(HERE, "portal.crt"), os.path.join(HERE, "portal.key")
lock = threading.Lock()
accounts, secrets_of, tokens, hosts = {}, {}, {}, {}
addresses = iter(range(2, 255))


def make_certificate():
    if not os.path.exists(CERTIFICATE):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                        "-subj", "/CN=localhost/OU=portal stand-in " + secrets.token_hex(4), "-addext", "subjectAltName=DNS:localhost",
                        "-keyout", KEY, "-out", CERTIFICATE], check=True, capture_output=True)


class Portal(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def request_body(self):
        return json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")

    def token(self):
        header = self.headers.get("Authorization", "")
        return header[len("Bearer "):] if header.startswith("Bearer ") else None

    def handle_call(self):
        if self.command == "POST" and self.path == "/api/sign-in":
            request = self.request_body()
            name = request.get("username")
            if name not in accounts or accounts[name] != request.get("password"):
                return self.answer(401, {"error": "wrong username or password"})
            token = secrets.token_hex(16)
            tokens[token] = name
            toml = 'ipv4 = "127.0.0.%d"\n\n[network_identity]\nnetwork_name = "%s"\nnetwork_secret = "%s"\n' % (
                next(addresses), "private-" + name, secrets_of[name])
            return self.answer(200, {"token": token, "toml": toml})
        name = tokens.get(self.token())
        if name is None:
            return self.answer(401, {"error": "unknown or revoked token"})
        registry = hosts.setdefault(name, {})
        if self.command == "GET" and self.path == "/api/hosts":
            return self.answer(200, {"hosts": list(registry.values())})
        if self.command == "POST" and self.path == "/api/hosts":
            request = self.request_body()
            registry[request["host_id"]] = {key: request[key] for key in ("host_id", "mesh_name", "certificate_sha256")}
            return self.answer(200, {})
        if self.command == "DELETE" and self.path.startswith("/api/hosts/"):
            registry.pop(self.path[len("/api/hosts/"):], None)
            return self.answer(200, {})
        if self.command == "POST" and self.path == "/api/revoke":
            del tokens[self.token()]
            return self.answer(200, {})
        self.answer(404, {"error": "not found"})

    def do_GET(self):
        with lock:
            self.handle_call()

    do_POST = do_DELETE = do_GET


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--user", action="append", default=[], help="NAME:PASSWORD")
    parser.add_argument("--port", type=int, default=8443)
    parser.add_argument("--trust", action="store_true", help="make the certificate, trust it on this machine, and exit")
    options = parser.parse_args()
    make_certificate()
    if options.trust:
        shutil.copy(CERTIFICATE, "/usr/local/share/ca-certificates/private-network-portal.crt")
        subprocess.run(["update-ca-certificates"], check=True)
        return
    for user in options.user:
        name, _, password = user.partition(":")
        accounts[name], secrets_of[name] = password, secrets.token_hex(16)
    server = ThreadingHTTPServer(("localhost", options.port), Portal)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(CERTIFICATE, KEY)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("portal on https://localhost:%d" % options.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
