#!/usr/bin/env python3
"""Stand-in for the X4 pulse board (an ESP32 with four channels pulsed in sequence), for running
the program and its tests off the hardware. Standard library only.

HTTP on port 80 at the access-point address (--ap) and, once joined to a Wi-Fi, at the LAN address
(--lan); UDP discovery on port 4210 (answered from the LAN address once joined); and, with --usb N,
the USB bridge on a pty linked as /dev/ttyUSBN, speaking the framed lines
"@id|METHOD|path|bytes|body" -> "@id|code|bytes|body" and the legacy "W<ssid>\\t<password>".

Run bodies (form-encoded): mode (0-4), rpm, mask (bit per channel), count (pulses per channel),
steps ("rpm,seconds;..."), token. A run whose heartbeats stop for 2 s stops by itself.
Prints "ready" once it listens.
"""
import argparse, base64, hashlib, json, os, pty, random, socket, socketserver, threading, time, tty
from http.server import BaseHTTPRequestHandler
from urllib.parse import parse_qs

a = argparse.ArgumentParser()
a.add_argument("--mac", default="24:6F:28:00:00:01")
a.add_argument("--version", default="3.7.4-X4")
a.add_argument("--ap", default="")
a.add_argument("--lan", default="127.0.0.3")
a.add_argument("--sees", default="Taller:clave-taller", help="ssid:password,... the networks it sees")
a.add_argument("--joined", default="", help="ssid it has already joined")
a.add_argument("--usb", default="")
o = a.parse_args()
sees = dict(x.split(":", 1) for x in o.sees.split(",") if x)
lock = threading.RLock()
st = dict(project="ZALSARO-X4", mac=o.mac, version=o.version, channels=4, sequential=True, running=False,
          runId=0, bootId=random.randint(1, 2**31), lan="0.0.0.0", ssid="", mode=0, rpm=0, mask=15, count=0, steps="")
run = {"token": "", "beat": 0.0, "start": 0.0}
key = {"key": ""}
scan = {"until": 0.0}
servers = {}


def serve(ip):
    if ip and ip not in servers:
        socketserver.ThreadingTCPServer.allow_reuse_address = True  # no name lookup, unlike HTTPServer
        s = socketserver.ThreadingTCPServer((ip, 80), Http)
        servers[ip] = s
        threading.Thread(target=s.serve_forever, daemon=True).start()


def join(ssid, password):
    if sees.get(ssid) is None or sees[ssid] != password:
        return False
    with lock:
        st.update(ssid=ssid, lan=o.lan)
    serve(o.lan)
    return True


def status():
    s = dict(st)
    if s["running"]:
        s["pulses"] = int((time.time() - run["start"]) * s["rpm"] / 60)
    return s


def settings(q):
    for k in ("mode", "rpm", "mask", "count"):
        if k in q:
            st[k] = int(q[k])
    if "steps" in q:
        st["steps"] = q["steps"]


def preview(q):
    p = dict(mode=int(q.get("mode", st["mode"])), rpm=int(q.get("rpm", st["rpm"])), mask=int(q.get("mask", st["mask"])))
    ch = [i for i in range(4) if p["mask"] >> i & 1]
    steps = [list(map(int, s.split(","))) for s in q.get("steps", "").split(";") if s]
    return dict(ok=True, channels=ch, periodMs=round(60000 / p["rpm"] / len(ch), 1) if p["rpm"] and ch else 0,
                steps=steps, seconds=sum(s[1] for s in steps if len(s) > 1), **p)


def handle(method, path, body, auth="", md5="", raw=b""):
    q = {k: v[-1] for k, v in parse_qs(body).items()} if method == "POST" and path != "/api/update" else {}
    with lock:
        if path == "/api/status":
            return 200, status()
        if path == "/api/network" and method == "GET":
            return 200, dict(connected=st["ssid"] != "", ssid=st["ssid"], ip=st["lan"])
        if path == "/api/network":
            if q.get("ssid") not in sees:
                return 400, dict(error="La placa no ve esa red.")
            if not join(q["ssid"], q.get("password", "")):
                return 400, dict(error="Contraseña incorrecta.")
            return 200, dict(ok=True, connected=True, ssid=st["ssid"], ip=st["lan"])
        if path == "/api/networks":
            if scan["until"] == 0:
                scan["until"] = time.time() + 1
            if time.time() < scan["until"]:
                return 200, dict(scanning=True)
            scan["until"] = 0
            return 200, dict(scanning=False, networks=[dict(ssid=s, secure=bool(p), rssi=-40 - 7 * i) for i, (s, p) in enumerate(sees.items())])
        if path == "/api/preview":
            return 200, preview(q)
        if path == "/api/start":
            if st["running"]:
                return 409, dict(ok=False, error="Ya hay una prueba en marcha.")
            if not q.get("token") or not int(q.get("rpm", 0)) or not int(q.get("mask", st["mask"])):
                return 400, dict(ok=False, error="Faltan datos de la prueba.")
            settings(q)
            st.update(running=True, runId=st["runId"] + 1)
            run.update(token=q["token"], beat=time.time(), start=time.time())
            return 200, dict(ok=True, runId=st["runId"])
        if path == "/api/heartbeat":
            if not st["running"] or q.get("token") != run["token"]:
                return 403, dict(ok=False)
            run["beat"] = time.time()
            return 200, dict(ok=True)
        if path == "/api/stop":
            st["running"] = False
            return 200, dict(ok=True)
        if path in ("/api/rpm", "/api/channels", "/api/accelerate"):
            if not st["running"]:
                return 409, dict(ok=False, error="No hay prueba en marcha.")
            if path == "/api/accelerate":
                q = dict(rpm=st["rpm"] + int(q.get("delta", 0)))
            settings(q)
            return 200, dict(ok=True, rpm=st["rpm"], mask=st["mask"])
        if path == "/api/update/key":
            key["key"] = q.get("key", "")
            return 200, dict(ok=True)
        if path == "/api/update":
            if not key["key"] or auth != "Basic " + base64.b64encode(("zalsaro:" + key["key"]).encode()).decode():
                return 401, dict(error="Clave de actualización no válida.")
            i = raw.find(b"\r\n\r\n")
            image = raw[i + 4:raw.rfind(b"\r\n--")]
            if hashlib.md5(image).hexdigest() != md5 or len(image) < 80 or image[0] != 0xE9:
                return 400, dict(error="Imagen no válida.")
            version = image[48:80].split(b"\0")[0].decode()
            threading.Timer(0.5, lambda: st.update(version=version, running=False, bootId=random.randint(1, 2**31))).start()
            return 200, dict(verified=True)
    return 404, dict(error="No encontrado.")


class Http(BaseHTTPRequestHandler):
    def reply(self, method):
        n = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(n) if n else b""
        code, d = handle(method, self.path.split("?")[0], raw.decode("utf-8", "replace"),
                         self.headers.get("Authorization", ""), self.headers.get("X-Zalsaro-MD5", ""), raw)
        b = json.dumps(d).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(b)))
        self.end_headers()
        self.wfile.write(b)

    def do_GET(self):
        self.reply("GET")

    def do_POST(self):
        self.reply("POST")

    def log_message(self, *args):
        pass


def watchdog():
    while True:
        time.sleep(0.2)
        with lock:
            if st["running"] and time.time() - run["beat"] > 2:
                st["running"] = False


def discovery():
    u = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    u.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    u.bind(("", 4210))
    while True:
        m, peer = u.recvfrom(512)
        if m.strip() == b"ZALSARO_X4_DISCOVER_V1" and st["ssid"]:
            r = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
            r.bind((o.lan, 0))
            r.sendto(json.dumps(dict(project="ZALSARO-X4", mac=st["mac"], version=st["version"])).encode(), peer)
            r.close()


def usb():
    master, slave = pty.openpty()
    tty.setraw(slave)
    link = "/dev/ttyUSB" + o.usb
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    buf = b""
    while True:
        buf += os.read(master, 4096)
        while b"\n" in buf:
            line, buf = buf.split(b"\n", 1)
            line = line.rstrip(b"\r").decode("utf-8", "replace")
            out = ""
            if line.startswith("@"):
                p = line.split("|", 4)
                if len(p) == 5:
                    code, d = handle(p[1], p[2], p[4])
                    b = json.dumps(d)
                    out = "%s|%d|%d|%s\n" % (p[0], code, len(b.encode()), b)
            elif line.startswith("W") and "\t" in line:
                out = "WIFICONFIG_OK\n" if join(*line[1:].split("\t", 1)) else "WIFICONFIG_FAIL\n"
            if out:
                os.write(master, out.encode())


serve(o.ap)
if o.joined:
    join(o.joined, sees[o.joined])
for f in [watchdog, discovery] + ([usb] if o.usb else []):
    threading.Thread(target=f, daemon=True).start()
time.sleep(0.2)
print("ready", flush=True)
threading.Event().wait()
