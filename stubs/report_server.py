#!/usr/bin/env python3
"""Stand-in for the three servers the bar talks to, which are not to be had here: the statistics
server behind Telemetry.Url, the problem-report server behind ProblemSnap.Url and the update server
behind Updater.Url. Listens on 127.0.0.1 only and keeps what it receives in a folder:

  POST /v1/stats       JSON object            -> DIR/stats/<ms>_<n>.json
  POST /v1/snap        application/zip        -> DIR/snaps/<ms>_<n>.zip, and <ms>_<n>.json with the
                                                 x-bh-* headers (percent-decoded)
  GET  /v1/latest      {"version", "url"} from DIR/update/version.txt and the .exe beside it
  GET  /v1/files/NAME  DIR/update/NAME

A body that is not what the route takes is answered 400, one over 20 MB 413, a missing file 404.

  python3 stubs/report_server.py PORT [DIR]     (PORT 0 picks a free one; DIR defaults to ./server_data)

The first line printed is the port it listens on.
"""
import itertools
import json
import os
import sys
import time
import urllib.parse
import zipfile
import io
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

MAX_BODY = 20 * 1024 * 1024
seq = itertools.count(1)


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body=b"", ctype="text/plain; charset=utf-8"):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def keep(self, sub, *files):
        d = os.path.join(DIR, sub)
        os.makedirs(d, exist_ok=True)
        stem = os.path.join(d, f"{int(time.time() * 1000)}_{next(seq)}")
        for ext, data in files:  # 다 쓴 뒤에 이름을 붙여 반쯤 쓴 파일이 안 보이게
            with open(stem + ext + ".part", "wb") as f:
                f.write(data)
            os.replace(stem + ext + ".part", stem + ext)

    def do_POST(self):
        n = int(self.headers.get("Content-Length") or 0)
        if n > MAX_BODY:
            return self.reply(413, b"too large")
        body = self.rfile.read(n)
        if self.path == "/v1/stats":
            try:
                if not isinstance(json.loads(body), dict):
                    raise ValueError("not an object")
            except ValueError as e:
                return self.reply(400, str(e).encode())
            self.keep("stats", (".json", body))
            return self.reply(200, b"ok")
        if self.path == "/v1/snap":
            if self.headers.get_content_type() != "application/zip" or not zipfile.is_zipfile(io.BytesIO(body)):
                return self.reply(400, b"not a zip")
            hdr = {k.lower(): urllib.parse.unquote(v) for k, v in self.headers.items() if k.lower().startswith("x-bh-")}
            self.keep("snaps", (".json", json.dumps(hdr, ensure_ascii=False).encode()), (".zip", body))
            return self.reply(200, b"ok")
        self.reply(404, b"no such route")

    def do_GET(self):
        up = os.path.join(DIR, "update")
        if self.path == "/v1/latest":
            try:
                with open(os.path.join(up, "version.txt"), encoding="utf-8") as f:
                    ver = f.read().strip()
            except OSError:
                return self.reply(404, b"no version")
            exe = sorted(x for x in os.listdir(up) if x.lower().endswith(".exe"))
            doc = {"version": ver, "url": "/v1/files/" + urllib.parse.quote(exe[0]) if exe else None}
            return self.reply(200, json.dumps(doc).encode(), "application/json")
        if self.path.startswith("/v1/files/"):
            name = os.path.basename(urllib.parse.unquote(self.path[len("/v1/files/"):]))
            path = os.path.join(up, name)
            if not name or not os.path.isfile(path):
                return self.reply(404, b"no such file")
            with open(path, "rb") as f:
                return self.reply(200, f.read(), "application/octet-stream")
        self.reply(404, b"no such route")


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 0
    DIR = os.path.abspath(sys.argv[2] if len(sys.argv) > 2 else "server_data")
    srv = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print(srv.server_address[1], flush=True)
    srv.serve_forever()
