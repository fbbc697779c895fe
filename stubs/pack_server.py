#!/usr/bin/env python3
"""Stands in for the group's pack server: serves PACKDIR over HTTP on 127.0.0.1, with Range requests.

Usage: pack_server.py PACKDIR PORT [--tailscale-state FILE]
manifest.json is computed on each request from PACKDIR:
  *.zip            mods (Kind "mod"; Contents = the zip's file entries and sizes)
  *.exe            the launcher (Kind "launcher")
  spt/*.zip        the SPT release (SptRelease.Url, Md5Base64)
  patchers/B.zip   the downgrade patcher for official client build B, listed in patches.json (PatchIndexUrl)
  removed/*.zip    mods once in the pack, now to take out (RemovedMods)
  pack.json        {PackVersion, ServerName, ServerAddress, ClientVersion, LiteExclude}
With --tailscale-state, connections are closed unanswered unless that Tailscale stand-in state
says the tunnel is up and 127.0.0.1 is shared.
"""
import base64, glob, hashlib, json, os, re, sys, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

root = os.path.realpath(sys.argv[1])
port = int(sys.argv[2])
state = sys.argv[4] if len(sys.argv) > 4 and sys.argv[3] == "--tailscale-state" else None


def entry(path, kind):
    data = open(path, "rb").read()
    contents = None
    if path.endswith(".zip"):
        with zipfile.ZipFile(path) as z:
            contents = [{"P": i.filename, "S": i.file_size} for i in z.infolist() if not i.is_dir()]
    return {"Name": os.path.relpath(path, root).replace(os.sep, "/"), "Kind": kind, "Size": len(data),
            "Sha256": hashlib.sha256(data).hexdigest(), "Contents": contents}


def files(pattern):
    return sorted(glob.glob(os.path.join(root, pattern)))


def manifest():
    pack = json.load(open(os.path.join(root, "pack.json")))
    spt = files("spt/*.zip")[0]
    return {"PackVersion": pack["PackVersion"], "ServerName": pack["ServerName"], "ServerAddress": pack["ServerAddress"],
            "SptRelease": {"Url": os.path.relpath(spt, root).replace(os.sep, "/"),
                           "Md5Base64": base64.b64encode(hashlib.md5(open(spt, "rb").read()).digest()).decode(),
                           "ClientVersion": pack["ClientVersion"],
                           "PatchIndexUrl": "patches.json" if files("patchers/*.zip") else None},
            "Files": [entry(f, "mod") for f in files("*.zip")] + [entry(f, "launcher") for f in files("*.exe")],
            "LiteExclude": pack.get("LiteExclude", []),
            "RemovedMods": [dict(entry(f, "mod"), Name=os.path.basename(f)) for f in files("removed/*.zip")]}


def reachable():
    try:
        s = json.load(open(state))
    except (OSError, ValueError):
        return False
    return s.get("ServiceRunning") and s.get("BackendState") == "Running" and "127.0.0.1" in s.get("SharedIPs", [])


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        name = self.path.split("?")[0].lstrip("/")
        if name == "manifest.json":
            body = json.dumps(manifest()).encode()
        elif name == "patches.json":
            body = json.dumps({os.path.basename(f)[:-4]: "patchers/" + os.path.basename(f) for f in files("patchers/*.zip")}).encode()
        else:
            path = os.path.realpath(os.path.join(root, name))
            if not path.startswith(root + os.sep) or not os.path.isfile(path):
                return self.send_error(404)
            body = open(path, "rb").read()
        start, end = 0, len(body) - 1
        m = re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range", ""))
        if m:
            start, end = int(m[1]), min(int(m[2] or end), end)
            if start > end:
                self.send_response(416)
                self.send_header("Content-Range", f"bytes */{len(body)}")
                self.send_header("Content-Length", "0")
                return self.end_headers()
        self.send_response(206 if m else 200)
        if m:
            self.send_header("Content-Range", f"bytes {start}-{end}/{len(body)}")
        self.send_header("Content-Type", "application/json" if name.endswith(".json") else "application/octet-stream")
        self.send_header("Content-Length", str(end - start + 1))
        self.end_headers()
        self.wfile.write(body[start:end + 1])


class Server(ThreadingHTTPServer):
    def verify_request(self, request, address):
        return state is None or reachable()


Server(("127.0.0.1", port), Handler).serve_forever()
