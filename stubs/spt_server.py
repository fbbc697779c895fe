#!/usr/bin/env python3
# Stands in for the group's SPT server with its progress-import mod (HTTPS, self-signed).
# Usage: spt_server.py DATAFILE PORT  -- serves https://127.0.0.1:PORT
#   GET  /launcher/ping             -> "pong"
#   GET  /progress-import/profiles  -> [{id, nickname, level}] of the data file's profiles
#   POST /progress-import/apply     {profileId, quests, level}: marks those quests and the ones
#        before them done on the profile (saved to DATAFILE), raises its level, answers
#        {questsCompleted, tradersUnlocked, craftsUnlocked, kappa, level}.
# DATAFILE is made with the default data below when missing. Its quest ids:
#   5936d90786f7742b1420ba5b 5967530a86f77462ba22226b 5967733e86f774602332fc84
#   59674cd986f7744ab26e32f2 5c51aac186f77432ea65c552
import json, os, ssl, subprocess, sys, tempfile, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DEFAULT = {
    "profiles": [
        {"id": "6650a1b2c3d4e5f601234567", "nickname": "Renard", "level": 5, "done": []},
        {"id": "6650a1b2c3d4e5f601234568", "nickname": "Hibou", "level": 21, "done": []},
    ],
    # after: quests that come before it; traders/crafts: what finishing it unlocks.
    "quests": {
        "5936d90786f7742b1420ba5b": {"name": "Debut", "after": [], "traders": [], "crafts": 0},
        "5967530a86f77462ba22226b": {"name": "Checking", "after": ["5936d90786f7742b1420ba5b"], "traders": [], "crafts": 1},
        "5967733e86f774602332fc84": {"name": "Shootout picnic", "after": ["5967530a86f77462ba22226b"], "traders": ["Skier"], "crafts": 0},
        "59674cd986f7744ab26e32f2": {"name": "Shortage", "after": [], "traders": ["Therapist"], "crafts": 2},
        "5c51aac186f77432ea65c552": {"name": "Collector", "after": ["5967733e86f774602332fc84", "59674cd986f7744ab26e32f2"],
                                     "traders": [], "crafts": 0, "kappa": True},
    },
}

path, port = sys.argv[1], int(sys.argv[2])
if not os.path.exists(path):
    with open(path, "w") as f:
        json.dump(DEFAULT, f, indent=1)
lock = threading.Lock()


def apply(req):
    with open(path) as f:
        data = json.load(f)
    profile = next((p for p in data["profiles"] if p["id"] == req.get("profileId")), None)
    if profile is None:
        return 404, {"error": "Profil introuvable sur le serveur : " + str(req.get("profileId"))}
    quests, done, new = data["quests"], set(profile["done"]), []
    todo = [q for q in req.get("quests", []) if q in quests]
    while todo:
        q = todo.pop()
        if q not in done:
            done.add(q)
            new.append(q)
            todo += quests[q]["after"]
    profile["done"] = sorted(done)
    profile["level"] = max(profile["level"], int(req.get("level", 0)))
    with open(path, "w") as f:
        json.dump(data, f, indent=1)
    return 200, {
        "questsCompleted": len(new),
        "tradersUnlocked": len({t for q in new for t in quests[q]["traders"]}),
        "craftsUnlocked": sum(quests[q]["crafts"] for q in new),
        "kappa": any(quests[q].get("kappa") for q in new),
        "level": profile["level"],
    }


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def answer(self, code, body):
        raw = body.encode() if isinstance(body, str) else json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "text/plain" if isinstance(body, str) else "application/json")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def do_GET(self):
        if self.path == "/launcher/ping":
            return self.answer(200, "pong")
        if self.path == "/progress-import/profiles":
            with lock, open(path) as f:
                profiles = json.load(f)["profiles"]
            return self.answer(200, [{k: p[k] for k in ("id", "nickname", "level")} for p in profiles])
        self.answer(404, {"error": "Adresse inconnue : " + self.path})

    def do_POST(self):
        if self.path != "/progress-import/apply":
            return self.answer(404, {"error": "Adresse inconnue : " + self.path})
        try:
            req = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
        except ValueError:
            return self.answer(400, {"error": "Requête illisible."})
        with lock:
            self.answer(*apply(req))


context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
with tempfile.TemporaryDirectory() as tmp:  # the certificate is loaded once: no file outlives the start
    cert, key = os.path.join(tmp, "cert.pem"), os.path.join(tmp, "key.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=127.0.0.1",
                    "-keyout", key, "-out", cert], check=True, capture_output=True)
    context.load_cert_chain(cert, key)
server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
# The handshake happens in each request's thread, so a silent client cannot hold the others.
server.socket = context.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
try:
    server.serve_forever()
except KeyboardInterrupt:
    pass
