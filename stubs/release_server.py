#!/usr/bin/env python3
# Stand-in for the release server, which cannot be had here. It publishes a real folder of client
# files as a release signed with stubs/signing-key.pem (src/release-public-key.xml is its public
# half) and serves current.json and blobs/<sha256> over HTTPS with stubs/localhost.crt.
import argparse, base64, hashlib, http.server, json, os, ssl, subprocess

here = os.path.dirname(os.path.abspath(__file__))
parser = argparse.ArgumentParser(description="Publish a folder as a signed release and serve it.")
parser.add_argument("folder")
parser.add_argument("--sequence", type=int, default=1)
parser.add_argument("--version", default="v1")
parser.add_argument("--login", default="localhost")
parser.add_argument("--seed", nargs="*", default=["eqclient.ini", "zeal.ini", "eqautologin.ini"], help="paths marked as seed files")
parser.add_argument("--patcher", nargs=3, metavar=("SEQUENCE", "VERSION", "FILE"), help="patcher entry")
parser.add_argument("--port", type=int, default=8443)
args = parser.parse_args()

def digest(path):
    with open(path, "rb") as f:
        return hashlib.sha256(f.read()).hexdigest()

blobs, files = {}, []
for directory, _, names in os.walk(args.folder):
    for name in sorted(names):
        path = os.path.join(directory, name)
        relative = os.path.relpath(path, args.folder).replace(os.sep, "/")
        sha = digest(path)
        blobs[sha] = path
        files.append({"path": relative, "sha256": sha, "size": os.path.getsize(path), "seed": relative in args.seed})
release = {"schema": 1, "sequence": args.sequence, "version": args.version, "login": args.login, "files": files}
if args.patcher:
    sequence, version, path = args.patcher
    release["patcher"] = {"sequence": int(sequence), "version": version, "size": os.path.getsize(path), "sha256": digest(path)}
payload = json.dumps(release).encode()
signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", os.path.join(here, "signing-key.pem")],
                           input=payload, capture_output=True, check=True).stdout
current = json.dumps({"payload": base64.b64encode(payload).decode(), "signature": base64.b64encode(signature).decode()}).encode()

class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = self.path.split("?")[0]
        if path == "/current.json":
            self.send(current)
        elif path.startswith("/blobs/") and path[7:] in blobs:
            with open(blobs[path[7:]], "rb") as f:
                self.send(f.read())
        else:
            self.send_error(404)

    def send(self, body):
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(here, "localhost.crt"), os.path.join(here, "localhost.key"))
server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("Serving release %d (%s, %d files) at https://localhost:%d/" % (args.sequence, args.version, len(files), args.port), flush=True)
server.serve_forever()
