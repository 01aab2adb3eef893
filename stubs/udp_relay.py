#!/usr/bin/env python3
# Stand-in for CWO/tools/udp_relay.py, the MITM UDP relay (not in this repo) that sits between the
# game and one of its servers. Place it at <CWO_ROOT>/CWO/tools/udp_relay.py; the panel
# (GameService.EnsureUdpRelays) starts one per leg with CWO_PYTHON (else "python"):
#   udp_relay.py --listen 127.0.0.1:P --target HOST:PORT --dir <CWO_ROOT>/run-mitm --log LOG
# It forwards datagrams both ways (the game is the last address that sent to P) and works with the
# panel through these files in --dir:
#   relay-P-alive.txt    "<unixsec> P -> target", rewritten every second
#   relay-P-started.txt  "<unixsec>" of the start
#   LOG                  a row per datagram: "<time> [P C>S|S>C] <n>B[ KEEPALIVE]\t<json row>"
#   record.ctl           a tape path: server datagrams are appended to it as "a <ms> <hex>"
#   temprec-P.ctl        "loop" or seconds: server datagrams go to temp-loop-P.hex (emptied at the
#                        start); a timed capture removes the .ctl itself; temprec-P-status.txt
#   inject-P.ctl         {"speed","block_live","loop"}: temp-loop-P.hex is played to the game at
#                        speed; live server datagrams are dropped while block_live; inject-P-status.txt
#   slowmo-P.ctl         {"speed"}: server datagrams are held and paced at speed; dropped when it
#                        goes; slowmo-P-status.txt
#   plus-P.ctl           {"speed","livespeed","loopspeed"}: logged when it changes
import argparse, collections, json, os, select, socket, time

ap = argparse.ArgumentParser()
for a in ("--listen", "--target", "--dir", "--log"):
    ap.add_argument(a, required=True)
args = ap.parse_args()
lhost, P = args.listen.rsplit(":", 1)
P = int(P)
thost, tport = args.target.rsplit(":", 1)
target = (thost, int(tport))


def f(name):
    return os.path.join(args.dir, name)


def read(name):
    try:
        with open(f(name)) as h:
            return h.read().strip()
    except OSError:
        return None


def write(name, text):
    with open(f(name), "w") as h:
        h.write(text)


def ctl_json(name):
    try:
        return json.loads(read(name) or "null")
    except ValueError:
        return None


log = open(args.log, "a", buffering=1)


def row(up, data):
    n, t = len(data), time.time()
    j = {"dir": "c2s" if up else "s2c", "len": n, "hex": data[:64].hex()}
    if n == 1:
        j["ka"] = True
    log.write(f"{time.strftime('%H:%M:%S', time.localtime(t))}.{int(t * 1000) % 1000:03d} "
              f"[{P} {'C>S' if up else 'S>C'}] {n}B{' KEEPALIVE' if n == 1 else ''}\t{json.dumps(j)}\n")


g = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
g.bind((lhost, P))
u = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
game = None
write(f"relay-{P}-started.txt", str(int(time.time())))
log.write(f"relay :{P} -> {args.target} up\n")

rec = rec_f = rec_t0 = None               # record.ctl
cap_f = cap_until = None; cap_n = 0; cap_t0 = 0.0  # temprec
inj = None; ticks = []; inj_i = 0; inj_t0 = 0.0; inj_sent = 0  # inject
slow = None; held = collections.deque(); slow_t0 = 0.0; paced = 0; lag = 0.0  # slowmo
plus = None; next_check = next_alive = 0.0


def to_game(data):
    if game:
        g.sendto(data, game)


def from_server(data, now):
    global cap_n
    row(False, data)
    if rec_f:
        rec_f.write(f"a {int((now - rec_t0) * 1000)} {data.hex()}\n")
        rec_f.flush()
    if cap_f:
        cap_f.write(f"a {int((now - cap_t0) * 1000)} {data.hex()}\n")
        cap_f.flush()
        cap_n += 1
    if inj and inj.get("block_live", True):
        return
    if slow:
        held.append((now, data))
    else:
        to_game(data)


def check(now):
    global rec, rec_f, rec_t0, cap_f, cap_until, cap_n, cap_t0, inj, ticks, inj_i, inj_t0, slow, slow_t0, paced, plus
    r = read("record.ctl")
    if r != rec:
        if rec_f:
            rec_f.close()
        rec, rec_f, rec_t0 = r, (open(r, "a") if r else None), now
    t = read(f"temprec-{P}.ctl")
    if t is not None and cap_f is None:
        cap_f, cap_n, cap_t0 = open(f(f"temp-loop-{P}.hex"), "w"), 0, now
        cap_until = None if t == "loop" else now + float(t)
    if cap_f and cap_until and now >= cap_until:
        try:
            os.remove(f(f"temprec-{P}.ctl"))
        except OSError:
            pass
        t = None
    if cap_f and t is None:
        cap_f.close()
        cap_f = None
        write(f"temprec-{P}-status.txt", f"saved {cap_n} ticks {time.strftime('%H:%M:%S')}")
    elif cap_f:
        write(f"temprec-{P}-status.txt", f"recording {cap_n} ticks")
    i = ctl_json(f"inject-{P}.ctl")
    if i and i != inj:
        ticks = []
        for line in open(f(f"temp-loop-{P}.hex")) if os.path.exists(f(f"temp-loop-{P}.hex")) else []:
            p = line.split()
            if len(p) >= 3:
                ticks.append((int(p[1]), bytes.fromhex(p[2])))
        inj_i, inj_t0 = 0, now
    inj = i
    if inj:
        write(f"inject-{P}-status.txt", json.dumps({"on": True, "sent": inj_sent, "speed": inj.get("speed", 1)}))
    s = ctl_json(f"slowmo-{P}.ctl")
    s = s.get("speed") if s else None
    if s and not slow:
        slow_t0, paced = now, 0
    if not s:
        held.clear()
    slow = s
    if slow:
        write(f"slowmo-{P}-status.txt", json.dumps({"paced": paced, "speed": slow, "lag_s": round(lag, 2)}))
    p = read(f"plus-{P}.ctl")
    if p != plus and p is not None:
        log.write(f"plus :{P} {p}\n")
    plus = p


while True:
    r, _, _ = select.select([g, u], [], [], 0.02)
    now = time.time()
    if g in r:
        try:
            data, game = g.recvfrom(65535)
            row(True, data)
            u.sendto(data, target)
        except OSError:
            pass
    if u in r:
        try:
            from_server(u.recvfrom(65535)[0], now)
        except OSError:
            pass
    # slow motion: a datagram that came at a leaves at slow_t0 + (a - slow_t0) / speed
    while slow and held and slow_t0 + (held[0][0] - slow_t0) / slow <= now:
        a, data = held.popleft()
        lag, paced = now - a, paced + 1
        to_game(data)
    # inject: the temp loop's ticks at their recorded spacing / speed, over and over while loop
    while inj and ticks and inj_t0 + (ticks[inj_i][0] - ticks[0][0]) / 1000 / inj.get("speed", 1) <= now:
        to_game(ticks[inj_i][1])
        inj_i, inj_sent = inj_i + 1, inj_sent + 1
        if inj_i == len(ticks):
            if not inj.get("loop", True):
                ticks = []
            inj_i, inj_t0 = 0, now
    if now >= next_check:
        check(now)
        next_check = now + 0.25
    if now >= next_alive:
        write(f"relay-{P}-alive.txt", f"{int(now)} {P} -> {args.target}")
        next_alive = now + 1
