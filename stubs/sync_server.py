"""Stand-in for the counter's sync server, for running and testing here.

PostgREST-style calls under /rest/v1/rpc/, as the program makes them:
  register_desktop_device {p_label, p_platform} -> [{id, device_secret, pair_code, pair_expires}]
  push_desktop_count {p_secret, p_day, p_target, p_delta} -> 204, or an error with {"message"}
and the phone's part:
  claim_pair_code {p_code} -> {"id"}: pairs the device whose code it is, before the code expires
  GET /totals -> {"totals": {day: {target: total}}, "devices": [{id, label, paired, last_seen}]}
Standard library only, bound to 127.0.0.1, state in memory.
Usage: python3 sync_server.py PORT [CODE_MINUTES]
"""
import json
import secrets
import sys
import threading
import uuid
from datetime import datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

CODE_MINUTES = float(sys.argv[2]) if len(sys.argv) > 2 else 10
devices = {}  # secret -> {id, label, code, expires, paired, last_seen}
totals = {}  # day -> target -> total
lock = threading.Lock()


class Refused(Exception):
    pass


def register(body):
    device = {"id": str(uuid.uuid4()), "label": body.get("p_label"), "code": f"{secrets.randbelow(10**6):06d}",
              "expires": datetime.now(timezone.utc) + timedelta(minutes=CODE_MINUTES), "paired": False,
              "last_seen": None}
    secret = secrets.token_hex(24)
    devices[secret] = device
    return [{"id": device["id"], "device_secret": secret, "pair_code": device["code"],
             "pair_expires": device["expires"].isoformat()}]


def push(body):
    device = devices.get(body.get("p_secret"))
    if device is None:
        raise Refused("Unknown device")
    if not device["paired"]:
        raise Refused("This computer is not paired")
    day = datetime.strptime(body["p_day"], "%Y-%m-%d").date().isoformat()
    per_day = totals.setdefault(day, {})
    per_day[body["p_target"]] = per_day.get(body["p_target"], 0) + int(body["p_delta"])
    device["last_seen"] = datetime.now(timezone.utc).isoformat()


def claim(body):
    for device in devices.values():
        if not device["paired"] and device["code"] == body.get("p_code"):
            if datetime.now(timezone.utc) >= device["expires"]:
                raise Refused("This code has expired")
            device["paired"] = True
            return {"id": device["id"]}
    raise Refused("Unknown code")


CALLS = {"register_desktop_device": register, "push_desktop_count": push, "claim_pair_code": claim}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        data = b""
        while True:
            size = int(self.rfile.readline().split(b";")[0], 16)
            data += self.rfile.read(size)
            self.rfile.readline()  # the CRLF after each chunk, or after the trailers of the last
            if size == 0:
                return data

    def reply(self, status, value=None):
        raw = b"" if value is None else json.dumps(value).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def do_POST(self):
        body = self.read_body()
        call = CALLS.get(self.path.removeprefix("/rest/v1/rpc/"))
        if call is None:
            return self.reply(404, {"message": "No such function"})
        try:
            with lock:
                result = call(json.loads(body or b"{}"))
        except Refused as refused:
            return self.reply(400, {"message": str(refused)})
        except (KeyError, ValueError, TypeError) as bad:
            return self.reply(400, {"message": f"Bad request: {bad}"})
        if result is None:
            self.reply(204)
        else:
            self.reply(200, result)

    def do_GET(self):
        if self.path != "/totals":
            return self.reply(404, {"message": "Not found"})
        with lock:
            listed = [{k: d[k] for k in ("id", "label", "paired", "last_seen")} for d in devices.values()]
            self.reply(200, {"totals": totals, "devices": listed})


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
