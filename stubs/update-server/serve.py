#!/usr/bin/env python3
"""Stand-in for the vendor's update server (the real one is not part of this project).

Serves a folder read-only over HTTPS on 127.0.0.1, the way the updater expects its update base URL:

    python3 stubs/update-server/serve.py <dir> [--port 8443] [--ca-out <file>]

On start it makes, in a temporary folder, a throwaway CA and a server certificate signed by it for
IP:127.0.0.1, DNS:localhost and DNS:127.0.0.1 (the last one for Wine, see make_certificates), with the
`openssl` command. It writes the CA certificate to --ca-out (default: minolor-test-ca.crt beside <dir>, that
is in <dir>'s parent folder; it may not be inside <dir>, so it is never served). The updater speaks HTTPS only, so the machine that runs it must trust
that CA; on Debian (Wine reads the system's certificate store):

    cp <ca-file> /usr/local/share/ca-certificates/minolor-test-ca.crt && update-ca-certificates

Each start makes a new CA, so copy it again after a restart; to stop trusting it, remove that file and run
`update-ca-certificates --fresh`. Only GET and HEAD of regular files inside <dir> are answered (with
Content-Length); anything else gets 404 or 405. Each request is logged to stderr. Ctrl+C stops it.
"""

import argparse
import http.server
import os
import shutil
import signal
import ssl
import subprocess
import sys
import tempfile
import urllib.parse


def openssl(*args, cwd):
    subprocess.run(["openssl", *args], cwd=cwd, check=True, stdout=subprocess.DEVNULL, stderr=subprocess.PIPE)


def make_certificates(work):
    """Creates ca.crt/ca.key and server.crt/server.key in <work>; returns the paths of the CA cert and server pair."""
    with open(os.path.join(work, "server.ext"), "w", encoding="ascii") as f:
        f.write(
            "basicConstraints=critical,CA:FALSE\n"
            "keyUsage=critical,digitalSignature,keyEncipherment\n"
            "extendedKeyUsage=serverAuth\n"
            # DNS:127.0.0.1 besides IP:127.0.0.1: Wine's crypt32 (8.0) matches a host name only against DNS
            # names, so without it an https://127.0.0.1/ URL fails with a name mismatch under Wine.
            "subjectAltName=IP:127.0.0.1,DNS:localhost,DNS:127.0.0.1\n"
            "subjectKeyIdentifier=hash\n"
            "authorityKeyIdentifier=keyid,issuer\n"
        )
    openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-sha256", "-days", "30",
            "-subj", "/CN=MinoLor test update CA",
            "-addext", "basicConstraints=critical,CA:TRUE",
            "-addext", "keyUsage=critical,keyCertSign,cRLSign",
            "-keyout", "ca.key", "-out", "ca.crt", cwd=work)
    openssl("req", "-newkey", "rsa:2048", "-nodes", "-sha256",
            "-subj", "/CN=127.0.0.1", "-keyout", "server.key", "-out", "server.csr", cwd=work)
    openssl("x509", "-req", "-in", "server.csr", "-CA", "ca.crt", "-CAkey", "ca.key", "-CAcreateserial",
            "-sha256", "-days", "30", "-extfile", "server.ext", "-out", "server.crt", cwd=work)
    return (os.path.join(work, "ca.crt"), os.path.join(work, "server.crt"), os.path.join(work, "server.key"))


class Server(http.server.ThreadingHTTPServer):
    """Accepts plain TCP and leaves the TLS handshake to the connection's own thread, so one stalled client
    cannot hold up the others."""

    daemon_threads = True
    ssl_context = None

    def get_request(self):
        sock, addr = self.socket.accept()
        return self.ssl_context.wrap_socket(sock, server_side=True, do_handshake_on_connect=False), addr


class Handler(http.server.BaseHTTPRequestHandler):
    """GET/HEAD of regular files under the served folder; no listings, no redirects, nothing else."""

    server_version = "MinoLorTestUpdateServer/1"
    protocol_version = "HTTP/1.1"
    timeout = 60
    root = ""

    def handle(self):
        try:
            self.request.do_handshake()
        except (ssl.SSLError, OSError) as e:
            sys.stderr.write(f"{self.log_date_time_string()} {self.client_address[0]} TLS handshake failed: {e}\n")
            self.close_connection = True
            return
        try:
            super().handle()
        except (ConnectionError, ssl.SSLError, TimeoutError) as e:
            sys.stderr.write(f"{self.log_date_time_string()} {self.client_address[0]} connection ended: {e}\n")
            self.close_connection = True

    def _resolve(self):
        path = urllib.parse.urlsplit(self.path).path
        try:
            path = urllib.parse.unquote(path, errors="strict")
        except UnicodeDecodeError:
            return None
        parts = path.split("/")
        if not path.startswith("/") or any(p in (".", "..") or "\\" in p or "\0" in p for p in parts):
            return None
        full = os.path.realpath(os.path.join(self.root, *[p for p in parts if p]))
        if not full.startswith(self.root.rstrip(os.sep) + os.sep) or not os.path.isfile(full):
            return None
        return full

    def _send(self, head_only):
        full = self._resolve()
        if full is None:
            body = b"not found\n"
            self.send_response(404)
            self.send_header("Content-Type", "text/plain; charset=utf-8")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            if not head_only:
                self.wfile.write(body)
            return
        with open(full, "rb") as f:
            size = os.fstat(f.fileno()).st_size
            self.send_response(200)
            self.send_header("Content-Type",
                             "application/json" if full.endswith(".json") else "application/octet-stream")
            self.send_header("Content-Length", str(size))
            self.send_header("Cache-Control", "no-cache")
            self.end_headers()
            if not head_only:
                shutil.copyfileobj(f, self.wfile, 1 << 20)

    def do_GET(self):
        self._send(head_only=False)

    def do_HEAD(self):
        self._send(head_only=True)

    def _not_allowed(self):
        self.close_connection = True  # its body is not read, so the connection cannot carry another request
        self.send_response(405)
        self.send_header("Allow", "GET, HEAD")
        self.send_header("Content-Length", "0")
        self.end_headers()

    do_POST = do_PUT = do_DELETE = do_PATCH = do_OPTIONS = _not_allowed

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s %s\n" % (self.log_date_time_string(), self.client_address[0], fmt % args))


def main():
    parser = argparse.ArgumentParser(description="Stand-in MinoLor update server: serves <dir> over HTTPS on 127.0.0.1.")
    parser.add_argument("dir", help="folder to serve (holds latest.json and MinoLor-<version>-win-x64.zip)")
    parser.add_argument("--port", type=int, default=8443)
    parser.add_argument("--ca-out", default=None,
                        help="where to write the CA certificate (default: minolor-test-ca.crt beside <dir>; "
                             "not inside <dir>)")
    args = parser.parse_args()

    root = os.path.realpath(args.dir)
    if not os.path.isdir(root):
        parser.error(f"{args.dir} is not a folder")
    ca_out = os.path.realpath(args.ca_out or os.path.join(os.path.dirname(root), "minolor-test-ca.crt"))
    if ca_out == root or ca_out.startswith(root.rstrip(os.sep) + os.sep):
        parser.error("--ca-out must be outside the served folder")
    if shutil.which("openssl") is None:
        parser.error("the openssl command is needed")

    # The keys live on disk only until the TLS context has loaded them: however the server ends later, no CA or
    # server key is left behind.
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.minimum_version = ssl.TLSVersion.TLSv1_2
    with tempfile.TemporaryDirectory(prefix="minolor-update-server-") as work:
        try:
            ca_crt, server_crt, server_key = make_certificates(work)
        except subprocess.CalledProcessError as e:
            sys.exit("openssl failed: " + e.stderr.decode(errors="replace"))
        context.load_cert_chain(server_crt, server_key)
        os.makedirs(os.path.dirname(ca_out), exist_ok=True)
        shutil.copyfile(ca_crt, ca_out)

    Handler.root = root
    Server.ssl_context = context
    httpd = Server(("127.0.0.1", args.port), Handler)

    # Ctrl+C and a plain kill both end it cleanly (a shell's background job starts with SIGINT ignored).
    def stop(signum, frame):
        raise KeyboardInterrupt
    signal.signal(signal.SIGINT, stop)
    signal.signal(signal.SIGTERM, stop)

    print(f"CA certificate: {ca_out}", flush=True)
    print("  trust it with: cp " + ca_out + " /usr/local/share/ca-certificates/minolor-test-ca.crt"
          " && update-ca-certificates", flush=True)
    print(f"Serving {root} read-only at https://127.0.0.1:{args.port}/ (Ctrl+C stops)", flush=True)
    try:
        httpd.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        httpd.server_close()
        print("stopped", flush=True)

if __name__ == "__main__":
    main()
