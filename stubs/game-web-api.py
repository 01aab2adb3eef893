#!/usr/bin/env python3
"""Stand-in for the game's web API (production origin https://game-api.example), the host the
panel's Protocol class calls and whose shapes HostedEmulatorLists025 reads: the realm lists and the
social lists (list, presence, request, resolve, accept/decline/cancel/remove/block/unblock), the
launcher news that MELNOZO's LanvonoNewsService reads, and the game update the panel's UPDATE tab
runs (the beta channel's release: check, then its zip archive, built in memory from the game
stand-in beside this file).

Plain and in memory: one player's social graph, seeded below, lost on exit. It binds 127.0.0.1;
the port is the first argument, else GAME_WEB_API_PORT, else 5380. Point the panel at it with
CWOE_API_ORIGIN=http://127.0.0.1:<port>. Paths listed in GAME_WEB_API_WITHOUT (comma-separated)
answer 404, so the panel's fallbacks can be followed (e.g. /api/game/realms: master -> v2).

Routes: the ROUTES table at the bottom maps (method, path) to handler(body) -> (status, json or
bytes).
"""
import hashlib
import io
import json
import os
import sys
import threading
import zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REALMS = [
    {"id": "omega-eu-nightbane", "name": "EU Nightbane", "region": "eu", "host": "203.0.113.10", "port": 1235},
    {"id": "omega-us-bluewater", "name": "US Bluewater", "region": "us", "host": "203.0.113.20", "port": 1235},
]

# Firebase-style 28-character uids and their handles.
ACCOUNTS = {name.lower().ljust(28, "0"): name for name in ("Aria", "Bram", "Cleo", "Dax", "Eve")}
UID = {name: uid for uid, name in ACCOUNTS.items()}

# The caller's relationships: uid -> {state, revision}; every change raises the graph revision
# and stamps it on the row.
GRAPH = {
    UID["Aria"]: {"state": "friends", "revision": 1},
    UID["Bram"]: {"state": "incoming", "revision": 2},
    UID["Cleo"]: {"state": "outgoing", "revision": 3},
    UID["Dax"]: {"state": "blocked", "revision": 4},
}
REVISION = 4
PRESENCE = {UID["Aria"]: {"realm": "omega-eu-nightbane", "session": "6f1c2b9e4d3a4c5b8e7f60718293a4b5"}}

# action -> (state the row must be in, or None for "any but blocked"; state after)
ACTIONS = {
    "accept": ("incoming", "friends"),
    "decline": ("incoming", "none"),
    "cancel": ("outgoing", "none"),
    "remove": ("friends", "none"),
    "block": (None, "blocked"),
    "unblock": ("blocked", "none"),
}


def row(uid):
    r = GRAPH.get(uid, {"state": "none", "revision": REVISION})
    return {"uid": uid, "username": ACCOUNTS.get(uid, ""), "state": r["state"], "revision": r["revision"]}


def change(uid, state):
    global REVISION
    REVISION += 1
    if state == "none":
        GRAPH.pop(uid, None)
    else:
        GRAPH[uid] = {"state": state, "revision": REVISION}
    return 200, {"revision": REVISION, "entry": row(uid)}


def realms(body):
    return 200, {"realms": REALMS}


def social_list(body):
    category = body.get("category") or "friends"
    entries = [row(uid) for uid, r in GRAPH.items() if r["state"] == category]
    return 200, {"revision": REVISION, "entries": entries, "nextCursor": None}


def social_presence(body):
    # Protocol sends "targets", the hosted emulator lists send "uids".
    wanted = body.get("targets") or body.get("uids") or []
    return 200, {"entries": [{"uid": u, **PRESENCE[u]} for u in wanted if u in PRESENCE]}


def social_resolve(body):
    handle = (body.get("handle") or "").lstrip("@").lower()
    for uid, name in ACCOUNTS.items():
        if name.lower() == handle:
            return 200, {"uid": uid, "username": name}
    return 404, {"error": "NOT_FOUND"}


def social_request(body):
    uid = body.get("target") or ""
    if uid not in ACCOUNTS:
        return 404, {"error": "NOT_FOUND"}
    if uid in GRAPH:
        return 400, {"error": "INVALID_STATE"}
    return change(uid, "outgoing")


def social_act(action):
    need, after = ACTIONS[action]

    def handle(body):
        uid = body.get("target") or ""
        current = GRAPH.get(uid)
        if body.get("revision") != (current["revision"] if current else 0):
            return 409, {"error": "STALE"}
        state = current["state"] if current else "none"
        if (need is None and state == "blocked") or (need is not None and state != need):
            return 400, {"error": "INVALID_STATE"}
        return change(uid, after)

    return handle


NEWS = {"items": [{"id": "n1", "title": "Welcome back", "body": "The servers are up.", "date": "2026-12-01"}]}


def news(body):
    return 200, NEWS


# The beta channel's published release; its archive holds the game stand-in and game-version.txt.
RELEASE = {"release": "r2", "version": "0.2.5", "channelRelease": "beta-r2", "generation": 2}


def release_archive():
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
        exe = zipfile.ZipInfo("cubeworld.exe")
        exe.external_attr, exe.compress_type = 0o755 << 16, zipfile.ZIP_DEFLATED
        with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "cubeworld.exe"), "rb") as f:
            z.writestr(exe, f.read())
        z.writestr("game-version.txt", RELEASE["version"] + "\n")
    return buf.getvalue()


ARCHIVE = release_archive()


def updates_check(body):
    return 200, {**RELEASE, "sha256": hashlib.sha256(ARCHIVE).hexdigest(), "size": len(ARCHIVE)}


def updates_archive(body):
    return 200, ARCHIVE


ROUTES = {
    ("GET", "/api/launcher/news"): news,
    ("POST", "/api/game/realms"): realms,
    ("POST", "/api/v2/game/realms"): realms,
    ("POST", "/api/updates/check"): updates_check,
    ("GET", "/api/updates/archive"): updates_archive,
    ("POST", "/api/social/v1/list"): social_list,
    ("POST", "/api/social/v1/presence"): social_presence,
    ("POST", "/api/social/v1/resolve"): social_resolve,
    ("POST", "/api/social/v1/request"): social_request,
    **{("POST", "/api/social/v1/" + a): social_act(a) for a in ACTIONS},
}
LOCK = threading.Lock()
WITHOUT = {p for p in os.environ.get("GAME_WEB_API_WITHOUT", "").split(",") if p}


class Handler(BaseHTTPRequestHandler):
    def answer(self, method):
        path = self.path.split("?")[0]
        handler = ROUTES.get((method, path))
        if handler is None or path in WITHOUT:
            status, reply = 404, {"error": "NOT_FOUND"}
        else:
            raw = self.body()
            with LOCK:
                status, reply = handler(json.loads(raw) if raw else {})
        binary = isinstance(reply, bytes)
        data = reply if binary else json.dumps(reply).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/zip" if binary else "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        # .NET's JSON content is sent chunked.
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        raw = b""
        while size := int(self.rfile.readline().split(b";")[0], 16):
            raw += self.rfile.read(size)
            self.rfile.readline()
        while self.rfile.readline() not in (b"\r\n", b"\n", b""):
            pass
        return raw

    def do_GET(self):
        self.answer("GET")

    def do_POST(self):
        self.answer("POST")


if __name__ == "__main__":
    port = int(sys.argv[1] if len(sys.argv) > 1 else os.environ.get("GAME_WEB_API_PORT", "5380"))
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
