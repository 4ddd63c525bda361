"""Stand-in for the maker's update and download service (api. and downloads.renlelia.example).

    python3 stubs/update_service.py PACKAGES [PORT]

Listens on 127.0.0.1:PORT (18080) as the http_proxy that Update.exe goes through: it answers
CONNECT for either host, then speaks TLS with a certificate for both names, made on first start in
build/update-service and trusted there with cert-sync (run the client with XDG_CONFIG_HOME set to
that folder). From the packages in PACKAGES it serves:
  https://api.renlelia.example/releases/latest.json  the newest Renlelia-X.Y.Z.zip, signed with
      stubs/release-key.pem, its notes from Renlelia-X.Y.Z.txt, and a patches entry for each
      Renlelia-Patch-A.B.C-to-X.Y.Z.zip
  https://downloads.renlelia.example/<package>       the package itself
"""
import base64, hashlib, io, json, os, re, ssl, subprocess, sys, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
STATE = os.path.join(HERE, "..", "build", "update-service")
API, DOWNLOADS = "api.renlelia.example", "downloads.renlelia.example"
FULL = re.compile(r"^Renlelia-([0-9]+\.[0-9]+\.[0-9]+)\.zip$")
PATCH = re.compile(r"^Renlelia-Patch-([0-9]+\.[0-9]+\.[0-9]+)-to-([0-9]+\.[0-9]+\.[0-9]+)\.zip$")


def sha256(data):
    return hashlib.sha256(data).hexdigest()


def read(path):
    with open(path, "rb") as f:
        return f.read()


def latest(folder):
    names = sorted(os.listdir(folder))
    fulls = [(tuple(int(p) for p in m.group(1).split(".")), m.group(1), n) for n in names for m in [FULL.match(n)] if m]
    if not fulls:
        return None
    _, version, name = max(fulls)
    full = read(os.path.join(folder, name))
    with zipfile.ZipFile(io.BytesIO(full)) as z:
        files = {n: sha256(z.read(n)) for n in z.namelist() if not n.endswith("/")}
    notes = os.path.join(folder, "Renlelia-%s.txt" % version)
    manifest = {
        "version": version,
        "url": "https://%s/releases/%s" % (API, name),
        "sha256": sha256(full),
        "notes": read(notes).decode("utf-8").strip() if os.path.exists(notes) else "",
        "patches": [{"from": m.group(1), "url": "https://%s/releases/%s" % (API, n), "sha256": sha256(read(os.path.join(folder, n))), "files": files}
                    for n in names for m in [PATCH.match(n)] if m and m.group(2) == version],
    }
    payload = json.dumps(manifest, ensure_ascii=False).encode("utf-8")
    signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", os.path.join(HERE, "release-key.pem")],
                               input=payload, capture_output=True, check=True).stdout
    return json.dumps({"payload": base64.b64encode(payload).decode(), "signature": base64.b64encode(signature).decode()}).encode()


class Proxy(BaseHTTPRequestHandler):
    def do_CONNECT(self):
        host = self.path.rsplit(":", 1)[0]
        if host not in (API, DOWNLOADS):
            self.send_error(404)
            return
        self.send_response(200)
        self.end_headers()
        Site(self.server.tls.wrap_socket(self.connection, server_side=True), self.client_address, self.server, host)
        self.close_connection = True

    def log_message(self, *args):
        pass


class Site(Proxy):
    def __init__(self, request, address, server, host):
        self.host = host
        super().__init__(request, address, server)

    def do_GET(self):
        name = self.path[1:]
        package = os.path.join(self.server.folder, name)
        body = None
        if self.host == API and self.path == "/releases/latest.json":
            body = latest(self.server.folder)
        elif self.host == DOWNLOADS and (FULL.match(name) or PATCH.match(name)) and os.path.isfile(package):
            body = read(package)
        if body is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def certificate():
    cert, key = os.path.join(STATE, "cert.pem"), os.path.join(STATE, "key.pem")
    if not os.path.exists(cert):
        os.makedirs(STATE, exist_ok=True)
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "365", "-keyout", key, "-out", cert,
                        "-subj", "/CN=" + API, "-addext", "subjectAltName=DNS:%s,DNS:%s" % (API, DOWNLOADS)], check=True, capture_output=True)
        subprocess.run(["cert-sync", "--quiet", "--user", cert], check=True, env=dict(os.environ, XDG_CONFIG_HOME=STATE))
    tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    tls.load_cert_chain(cert, key)
    return tls


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 18080), Proxy)
    server.folder, server.tls = os.path.abspath(sys.argv[1]), certificate()
    print("update service on http://127.0.0.1:%d, XDG_CONFIG_HOME=%s" % (server.server_port, os.path.abspath(STATE)), flush=True)
    server.serve_forever()
