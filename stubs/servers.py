#!/usr/bin/env python3
# Stand-ins for the two servers behind https://.../data/update/, one process on 127.0.0.1:443 with the
# certificate and key named by its arguments:
# - the control server (srv.php, module=kdcserver), a plain stand-in: act=ping hands out the messages
#   queued for that name, act=answer records an answer; its operator side, act=queue (name, code,
#   data) queues a message and act=read (name) gives back that name's pings and messages with answers;
# - the updates server (msg.php, module=kdcupdate), a working replacement that keeps the package
#   records in memory: loadall, addnew, activate, markread, clear.
import itertools
import json
import ssl
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

lock = threading.Lock()
messages, pings, records, reads = [], [], [], set()
ids = itertools.count(1)


def now(seconds=0):
    return time.strftime("%Y-%m-%d %H:%M:%S", time.localtime(time.time() - seconds))


def error(msg):
    return {"RESULT": "ERROR", "MSG": msg}


def control(act, f):
    if act == "ping":
        print("ping", f)
        pings.append(f)
        out = [m for m in messages if m["name"] == f.get("name") and "sent" not in m]
        for m in out:
            m["sent"] = now()
        return {"RESULT": "OK", "LIST": [{k: m[k] for k in ("id", "code", "created", "data")} for m in out]}
    if act == "answer":
        print("answer", f)
        m = [m for m in messages if str(m["id"]) == f.get("id")]
        if not m:
            return error("unknown message " + f.get("id", ""))
        m[0].update(status=int(f.get("status", 0)), answer=f.get("answer", ""))
        return {"RESULT": "OK"}
    if act == "queue":
        m = {"id": len(messages) + 1, "name": f.get("name"), "code": f.get("code"), "data": f.get("data", ""), "created": now()}
        messages.append(m)
        return {"RESULT": "OK", "ID": m["id"]}
    if act == "read":
        name = f.get("name")
        return {"RESULT": "OK", "PINGS": [p for p in pings if p.get("name") == name],
                "MESSAGES": [m for m in messages if m["name"] == name]}


def update(act, f):
    if act == "loadall":
        active = [r for r in records if r["status"] == 1]
        return {"RESULT": "OK", "TIME": now(), "LIST": records,
                "NEWS": [r for r in active if (r["id"], f.get("user_id")) not in reads],
                "UNRECEIVED": [r["id"] for r in active if not any(i == r["id"] for i, _ in reads)]}
    if act == "addnew":
        records.append({"id": next(ids), "type": f.get("type"), "code1": None, "code2": None, "code3": None, "status": 0,
                        "filename": f.get("filename"), "created": now(), "mtime": None, "mtimetmp": now()})
        return {"RESULT": "OK"}
    if act == "activate":
        r = [r for r in records if r["filename"] == f.get("filename")]
        if not r:
            return error("unknown filename " + f.get("filename", ""))
        for o in records:
            if o["type"] == r[0]["type"] and o["status"] == 1:
                o["status"] = 2
        r[0].update(status=1, mtime=now())
        return {"RESULT": "OK"}
    if act == "markread":
        r = [r for r in records if str(r["id"]) == f.get("id")]
        if not r:
            return error("unknown id " + f.get("id", ""))
        reads.add((r[0]["id"], f.get("user_id")))
        return {"RESULT": "OK"}
    if act == "clear":
        gone = [r for r in records if r["status"] == 2 or (r["status"] == 0 and r["created"] < now(3600))]
        records[:] = [r for r in records if r not in gone]
        return {"RESULT": "OK", "DELETED": ",".join(r["filename"] for r in gone)}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        f = {k: v[0] for k, v in parse_qs(urlparse(self.path).query + "&" + body, keep_blank_values=True).items()}
        module = {"kdcserver": control, "kdcupdate": update}.get(f.get("module"))
        with lock:
            answer = module(f.get("act"), f) if module else None
        data = json.dumps(answer or error("unknown module or act")).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    do_GET = do_POST


server = ThreadingHTTPServer(("127.0.0.1", 443), Handler)
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(sys.argv[1], sys.argv[2])
server.socket = tls.wrap_socket(server.socket, server_side=True)
server.serve_forever()
