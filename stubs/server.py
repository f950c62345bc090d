#!/usr/bin/env python3
# Stand-in for the entry server ("跳板", https://entry.example/entry.json) and the
# download host: HTTPS on 127.0.0.1:443.
#   server.py HOST [CLIENT_DIR]
# GET /entry.json answers {"host":"HOST"} (HOST "" announces no host);
# GET /client/dl/<name> serves a zip of CLIENT_DIR's contents (none given: 404).
# Makes a self-signed certificate at start, trusts it for Mono (cert-sync --user)
# and points entry.example at this machine in /etc/hosts.
import http.server, io, json, os, ssl, subprocess, sys, tempfile, zipfile

host = sys.argv[1]
client = sys.argv[2] if len(sys.argv) > 2 else None

with open("/etc/hosts") as f:
    if "entry.example" not in f.read().split():
        with open("/etc/hosts", "a") as w:
            w.write("127.0.0.1 entry.example\n")

tmp = tempfile.mkdtemp()
cert, key = os.path.join(tmp, "cert.pem"), os.path.join(tmp, "key.pem")
san = "DNS:entry.example"
if host and host.split(":")[0] != "entry.example":
    san += ",DNS:" + host.split(":")[0]
# own subject each start: Mono's store files are named by subject hash, and cert-sync
# drops the last certificate's file after writing the new one under the same name
subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30",
                "-subj", "/CN=entry.example/O=" + os.path.basename(tmp), "-addext", "subjectAltName=" + san,
                "-keyout", key, "-out", cert], check=True, capture_output=True)
subprocess.run(["cert-sync", "--user", cert], check=True, capture_output=True)


def zipped(folder):
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
        for root, dirs, files in os.walk(folder):
            for name in dirs + files:
                p = os.path.join(root, name)
                z.write(p, os.path.relpath(p, folder))
    return buf.getvalue()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/entry.json":
            body, kind = json.dumps({"host": host}).encode(), "application/json"
        elif self.path.startswith("/client/dl/") and client:
            body, kind = zipped(client), "application/zip"
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


httpd = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
ctx.load_cert_chain(cert, key)
httpd.socket = ctx.wrap_socket(httpd.socket, server_side=True)
print("serving https://entry.example/ host=%r client=%r" % (host, client), flush=True)
httpd.serve_forever()
