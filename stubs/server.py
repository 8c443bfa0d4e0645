#!/usr/bin/env python3
"""Stand-in for the launcher's web hosts, on one local HTTP server that records what arrives.

  server.py [--port 80] [--record FILE] [--releases DIR]

  Sentry      POST /api/<project>/envelope/   (JACINTO_SENTRY_DSN=http://key@127.0.0.1/1; the crash-report
              GET  /                            probe goes to the DSN's host without a port, hence port 80)
  Aptabase    POST /api/v0/event               (JACINTO_APTABASE_KEY=A-EU-..., JACINTO_APTABASE_URL=http://127.0.0.1)
  presence    GET  /presence?session=S[&leave=1]  answers how many sessions joined and have not left
  releases    GET  /releases/latest            the latest-release answer built from the files in DIR
              GET  /releases/download/NAME     those files

The release's tag comes from the launcher archive's name (Gears3_Multipatch_Launcher_<tag>_<platform>.zip),
its notes from notes.txt; every other file in DIR is an asset. Each request is recorded as one JSON line.
"""
import argparse, gzip, json, os, re, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

lock = threading.Lock()
online, seen = set(), set()


class Handler(BaseHTTPRequestHandler):
    def record(self, kind, **fields):
        with lock, open(self.server.record, "a", encoding="utf-8") as file:
            file.write(json.dumps({"kind": kind, "method": self.command, "path": self.path, **fields}) + "\n")

    def answer(self, status, body, content_type="application/json"):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        if self.headers.get("Transfer-Encoding") == "chunked":
            data = b""
            while size := int(self.rfile.readline().strip(), 16):
                data += self.rfile.read(size)
                self.rfile.readline()
            self.rfile.readline()
        else:
            data = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        return gzip.decompress(data) if self.headers.get("Content-Encoding") == "gzip" else data

    def do_POST(self):
        path = urlparse(self.path).path
        if re.fullmatch(r"/api/\d+/(envelope|store)/", path):
            lines = self.body().decode("utf-8", "replace").splitlines()
            items = [json.loads(line).get("type") for line in lines[1:] if line.startswith('{"type"')]
            self.record("sentry", items=items, envelope=lines[0] if lines else "")
            self.answer(200, {"id": "0" * 32})
        elif path == "/api/v0/event":
            self.record("aptabase", key=self.headers.get("App-Key"), event=json.loads(self.body() or b"{}"))
            self.answer(200, {})
        else:
            self.answer(404, {"error": "unknown"})

    def do_GET(self):
        url = urlparse(self.path)
        if url.path == "/presence":
            session = parse_qs(url.query).get("session", [""])[0]
            leave = parse_qs(url.query).get("leave") == ["1"]
            with lock:
                (online.discard if leave else online.add)(session)
                seen.add(session)
                counts = {"online": len(online), "total": len(seen)}
            self.record("presence", session=session, leave=leave, **counts)
            self.answer(200, counts)
        elif url.path == "/releases/latest":
            self.record("releases")
            self.answer(200, self.release())
        elif url.path.startswith("/releases/download/"):
            name = os.path.basename(url.path)
            file = os.path.join(self.server.releases or "", name)
            self.record("download", name=name)
            if self.server.releases and os.path.isfile(file):
                with open(file, "rb") as source:
                    self.answer(200, source.read(), "application/octet-stream")
            else:
                self.answer(404, {"error": "no such file"})
        else:
            # The crash-report probe: any answer counts as reachable.
            self.record("probe")
            self.answer(200, {"ok": True})

    def release(self):
        folder = self.server.releases
        names = sorted(os.listdir(folder)) if folder and os.path.isdir(folder) else []
        tags = [m.group(1) for n in names if (m := re.match(r"Gears3_Multipatch_Launcher_(v[^_]+)_", n))]
        notes = os.path.join(folder or "", "notes.txt")
        base = f"http://{self.headers.get('Host')}/releases/download/"
        return {
            "tag_name": tags[-1] if tags else "v0.0.0",
            "draft": False,
            "prerelease": False,
            "body": open(notes, encoding="utf-8").read() if os.path.isfile(notes) else "",
            "assets": [{"name": n, "browser_download_url": base + n} for n in names if n != "notes.txt"],
        }

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument("--port", type=int, default=80)
    parser.add_argument("--record", default="server-record.jsonl")
    parser.add_argument("--releases")
    options = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", options.port), Handler)
    server.record, server.releases = options.record, options.releases
    server.serve_forever()
