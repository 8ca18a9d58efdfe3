#!/usr/bin/env python3
"""Stand-in for the release servers that ToolInstaller reaches over HTTPS: the GitHub API and release
downloads of yt-dlp/yt-dlp, yt-dlp/yt-dlp-nightly-builds and denoland/deno, and gyan.dev's FFmpeg
build. It is an HTTPS proxy on 127.0.0.1: a CONNECT to one of those hosts is answered with a
certificate from a CA made at run time, and the stand-ins of stubs/bin are served as the releases;
any other CONNECT is passed through as a plain tunnel.

Usage: release-server.py FOLDER BIN. Writes FOLDER/ca.pem, then FOLDER/port once it listens."""
import hashlib, http.server, io, json, os, select, socket, ssl, subprocess, sys, zipfile

folder, bin_dir = sys.argv[1], sys.argv[2]
os.makedirs(folder, exist_ok=True)
HOSTS = ("api.github.com", "github.com", "www.gyan.dev")


def openssl(*args):
    subprocess.run(("openssl",) + args, check=True, capture_output=True)


def make_certificates():
    ca_key, ca = os.path.join(folder, "ca.key"), os.path.join(folder, "ca.pem")
    openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=Release stand-in CA",
            "-keyout", ca_key, "-out", ca)
    contexts = {}
    for host in HOSTS:
        key, csr, cert = (os.path.join(folder, host + ext) for ext in (".key", ".csr", ".pem"))
        extra = os.path.join(folder, host + ".ext")
        with open(extra, "w") as f:
            f.write("subjectAltName=DNS:%s\nextendedKeyUsage=serverAuth\n" % host)
        openssl("req", "-newkey", "rsa:2048", "-nodes", "-subj", "/CN=" + host, "-keyout", key, "-out", csr)
        openssl("x509", "-req", "-in", csr, "-CA", ca, "-CAkey", ca_key, "-CAcreateserial", "-days", "2",
                "-extfile", extra, "-out", cert)
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(cert, key)
        contexts[host] = context
    return contexts


def zipped(entries):
    data = io.BytesIO()
    with zipfile.ZipFile(data, "w", zipfile.ZIP_DEFLATED) as z:
        for name, source in entries:
            z.write(os.path.join(bin_dir, source), name)
    return data.getvalue()


def releases():
    """Maps host and path to the bytes served there."""
    files = {}
    ytdlp = open(os.path.join(bin_dir, "yt-dlp.exe"), "rb").read()
    deno = zipped([("deno.exe", "deno.exe")])
    for repo, tag, name, data in (("yt-dlp/yt-dlp", "2026.12.01", "yt-dlp.exe", ytdlp),
                                  ("yt-dlp/yt-dlp-nightly-builds", "2026.12.13.000000", "yt-dlp.exe", ytdlp),
                                  ("denoland/deno", "v2.9.6", "deno-x86_64-pc-windows-msvc.zip", deno)):
        path = "/%s/releases/download/%s/%s" % (repo, tag, name)
        files[("github.com", path)] = data
        asset = {"name": name, "browser_download_url": "https://github.com" + path, "size": len(data),
                 "digest": "sha256:" + hashlib.sha256(data).hexdigest()}
        files[("api.github.com", "/repos/%s/releases/latest" % repo)] = json.dumps({"tag_name": tag, "assets": [asset]}).encode()
    ffmpeg = zipped([("ffmpeg-essentials_build/bin/ffmpeg.exe", "ffmpeg.exe"), ("ffmpeg-essentials_build/bin/ffprobe.exe", "ffprobe.exe")])
    files[("www.gyan.dev", "/ffmpeg/builds/ffmpeg-release-essentials.zip")] = ffmpeg
    files[("www.gyan.dev", "/ffmpeg/builds/ffmpeg-release-essentials.zip.sha256")] = hashlib.sha256(ffmpeg).hexdigest().encode()
    return files


class Proxy(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    host = None

    def do_CONNECT(self):
        host, _, port = self.path.rpartition(":")
        if host not in HOSTS:
            return self.tunnel(host, int(port))
        self.send_response(200, "Connection Established")
        self.end_headers()
        self.connection = CONTEXTS[host].wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb", buffering=0)
        self.host = host

    def tunnel(self, host, port):
        try:
            upstream = socket.create_connection((host, port), timeout=30)
        except OSError:
            return self.send_error(502)
        self.send_response(200, "Connection Established")
        self.end_headers()
        ends = [self.connection, upstream]
        while True:
            ready, _, _ = select.select(ends, [], [], 60)
            if not ready:
                break
            for end in ready:
                data = end.recv(65536)
                if not data:
                    upstream.close()
                    self.close_connection = True
                    return
                (upstream if end is self.connection else self.connection).sendall(data)

    def do_GET(self):
        data = FILES.get((self.host, self.path.split("?")[0]))
        if data is None:
            return self.send_error(404)
        self.send_response(200)
        self.send_header("Content-Type", "application/json" if self.host == "api.github.com" else "application/octet-stream")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


CONTEXTS, FILES = make_certificates(), releases()
server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Proxy)
with open(os.path.join(folder, "port.new"), "w") as f:
    f.write(str(server.server_address[1]))
os.rename(os.path.join(folder, "port.new"), os.path.join(folder, "port"))
server.serve_forever()
