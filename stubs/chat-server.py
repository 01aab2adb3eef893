#!/usr/bin/env python3
# Stand-in for the chat WebSocket server (wsUrl in chat.json), a host outside the program. It
# listens on the host and port of chat.json's wsUrl and takes a connection whose ?ticket= is an
# HS256 ticket that /api/plus/ws-ticket signed with chat.json's secret and that has not expired.
# It relays chat lines in the JSON that wwwroot/js/melnozo-ws.js speaks:
#   client -> {"type":"chat","text":...}
#   server -> {"type":"chat","uid","name","realm","text","ts"} to every client of the sender's realm,
#             {"type":"roster","users":[{"uid","name","realm","lobby"}]} to every client on a join or leave.
# Usage: chat-server.py CHAT_JSON
import asyncio, base64, hashlib, hmac, json, struct, sys, time, urllib.parse

cfg = json.load(open(sys.argv[1]))
url = urllib.parse.urlsplit(cfg["wsUrl"])
key = base64.b64decode(cfg["secret"])
clients = {}  # writer -> ticket claims


def unb64(s):
    return base64.urlsafe_b64decode(s + "=" * (-len(s) % 4))


def claims(ticket):
    try:
        h, p, s = ticket.split(".")
        c = json.loads(unb64(p))
        ok = hmac.compare_digest(hmac.new(key, (h + "." + p).encode(), hashlib.sha256).digest(), unb64(s))
        return c if ok and c["exp"] > time.time() else None
    except (ValueError, KeyError, TypeError):
        return None


def send(w, obj):
    data = json.dumps(obj).encode()
    n = len(data)
    head = struct.pack("!BB", 0x81, n) if n < 126 else struct.pack("!BBH", 0x81, 126, n) if n < 65536 else struct.pack("!BBQ", 0x81, 127, n)
    w.write(head + data)


def roster():
    users = [{"uid": c["sub"], "name": c["name"], "realm": c["realm"], "lobby": c["lobby"]} for c in clients.values()]
    for w in clients:
        send(w, {"type": "roster", "users": users})


async def frame(r):
    b0, b1 = await r.readexactly(2)
    n = b1 & 127
    if n == 126:
        n = struct.unpack("!H", await r.readexactly(2))[0]
    elif n == 127:
        n = struct.unpack("!Q", await r.readexactly(8))[0]
    mask = await r.readexactly(4) if b1 & 128 else b"\0\0\0\0"
    return b0 & 15, bytes(b ^ mask[i % 4] for i, b in enumerate(await r.readexactly(n)))


async def serve(r, w):
    head = (await r.readuntil(b"\r\n\r\n")).decode("latin-1").split("\r\n")
    hdr = {k.strip().lower(): v.strip() for k, v in (l.split(":", 1) for l in head[1:] if ":" in l)}
    q = urllib.parse.parse_qs(urllib.parse.urlsplit(head[0].split(" ")[1]).query)
    c = claims(q.get("ticket", [""])[0])
    if c is None or "sec-websocket-key" not in hdr:
        w.write(b"HTTP/1.1 401 Unauthorized\r\nContent-Length: 0\r\n\r\n")
        w.close()
        return
    accept = base64.b64encode(hashlib.sha1((hdr["sec-websocket-key"] + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11").encode()).digest())
    w.write(b"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + b"\r\n\r\n")
    c["lobby"] = q.get("lobby", [""])[0] == "1"
    clients[w] = c
    roster()
    try:
        while True:
            op, data = await frame(r)
            if op == 8:
                break
            if op == 9:
                w.write(struct.pack("!BB", 0x8A, len(data)) + data)
            if op == 1:
                m = json.loads(data)
                text = str(m.get("text", "")).strip()[:500]
                if m.get("type") == "chat" and text:
                    line = {"type": "chat", "uid": c["sub"], "name": c["name"], "realm": c["realm"], "text": text, "ts": int(time.time() * 1000)}
                    for o, oc in clients.items():
                        if oc["realm"] == c["realm"]:
                            send(o, line)
    except (asyncio.IncompleteReadError, ConnectionError, ValueError, AttributeError):
        pass
    clients.pop(w, None)
    w.close()
    roster()


async def main():
    server = await asyncio.start_server(serve, url.hostname, url.port)
    print("chat stand-in on", cfg["wsUrl"], flush=True)
    await server.serve_forever()

asyncio.run(main())
