#!/usr/bin/env python3
"""Stand-in for the Sunshine streaming host of the PC being controlled, which cannot be had here.

--address A --name N --username U --password P [--id GUID]. Makes its own self-signed certificate
and prints, at start, its uniqueid and the lowercase hex SHA-256 of the certificate's DER bytes
(what the controlled side's binding registers as certificate_sha256).
  http://A:47989/serverinfo   hostname, uniqueid and state
  http://A:47989/pair?pin=P   <paired>1</paired> once that PIN was approved through /api/pin
  https://A:47990/api/pin     POST {pin, name} with Basic U:P: approves the PIN
  https://A:47990/api/config  GET with Basic U:P: its settings as JSON
A wrong Basic login gets 401.
"""
import argparse, base64, hashlib, json, os, ssl, subprocess, tempfile, threading, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse


def main():
    parser = argparse.ArgumentParser()
    for option in ("--address", "--name", "--username", "--password"):
        parser.add_argument(option, required=True)
    parser.add_argument("--id", default=str(uuid.uuid4()))
    options = parser.parse_args()
    folder = tempfile.mkdtemp(prefix="sunshine-stand-in-")
    certificate, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                    "-subj", "/CN=" + options.name, "-keyout", key, "-out", certificate], check=True, capture_output=True)
    with open(certificate) as pem:
        fingerprint = hashlib.sha256(ssl.PEM_cert_to_DER_cert(pem.read())).hexdigest()
    login = "Basic " + base64.b64encode(("%s:%s" % (options.username, options.password)).encode()).decode()
    approved = set()

    class Sunshine(BaseHTTPRequestHandler):
        def answer(self, status, body, kind="application/json"):
            data = (body if isinstance(body, str) else json.dumps(body)).encode()
            self.send_response(status)
            self.send_header("Content-Type", kind)
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def route(self):
            url = urlparse(self.path)
            if not isinstance(self.connection, ssl.SSLSocket):
                if self.command == "GET" and url.path == "/serverinfo":
                    return self.answer(200, "<root><hostname>%s</hostname><uniqueid>%s</uniqueid>"
                                       "<state>SUNSHINE_SERVER_FREE</state></root>" % (options.name, options.id), "text/xml")
                if self.command == "GET" and url.path == "/pair":
                    paired = parse_qs(url.query).get("pin", [None])[0] in approved
                    return self.answer(200, "<root><paired>%d</paired></root>" % paired, "text/xml")
            elif url.path in ("/api/pin", "/api/config"):
                if self.headers.get("Authorization") != login:
                    return self.answer(401, {"status": False})
                if self.command == "POST" and url.path == "/api/pin":
                    request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
                    approved.add(str(request["pin"]))
                    return self.answer(200, {"status": True})
                if self.command == "GET" and url.path == "/api/config":
                    return self.answer(200, {"sunshine_name": options.name, "address": options.address, "port": 47989})
            self.answer(404, {"status": False})

        do_GET = do_POST = route

    http = ThreadingHTTPServer((options.address, 47989), Sunshine)
    https = ThreadingHTTPServer((options.address, 47990), Sunshine)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(certificate, key)
    https.socket = context.wrap_socket(https.socket, server_side=True)
    print("uniqueid %s\ncertificate_sha256 %s" % (options.id, fingerprint), flush=True)
    threading.Thread(target=http.serve_forever, daemon=True).start()
    https.serve_forever()


if __name__ == "__main__":
    main()
