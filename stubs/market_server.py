#!/usr/bin/env python3
"""Stand-in for the market settings server, which these machines can't reach: answers
POST /one_market_settings.php from markets.json, the connection check (GET /), and the
logo, icon and update package files that markets.json names. Usage: market_server.py [port]"""
import json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
FILES = ("market_logo", "market_ico_logo", "pa_market_logo", "pa_ico_logo")


class Handler(BaseHTTPRequestHandler):
    def answer(self, body, kind="application/json"):
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        name = os.path.basename(self.path)
        if not name:
            return self.answer(b"ok", "text/plain")
        path = os.path.join(HERE, name)
        if name.endswith(".json") or name.endswith(".py") or not os.path.isfile(path):
            return self.send_error(404)
        with open(path, "rb") as f:
            self.answer(f.read(), "application/octet-stream")

    def do_POST(self):
        request = json.loads(self.rfile.read(int(self.headers["Content-Length"])))
        print("market_code=%s device_id=%s" % (request.get("market_code"), request.get("device_id")), flush=True)
        with open(os.path.join(HERE, "markets.json")) as f:
            market = json.load(f).get(request.get("market_code"))
        if market is None:
            return self.answer(json.dumps({"status": "failed"}).encode())
        base = "http://%s/" % self.headers["Host"]
        details = {k: v for k, v in market.items() if k not in ("version", "update_package", "update_message")}
        details.update({k: base + market[k] for k in FILES if market[k]})
        details["status"] = "success"
        details.setdefault("market_code", request["market_code"])
        details["update_available"] = "yes" if market["version"] != request.get("app_version") else "no"
        if details["update_available"] == "yes":
            details["update_details"] = {"version": market["version"], "download_url": base + market["update_package"],
                                         "message": market["update_message"]}
        self.answer(json.dumps(details).encode())

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8765), Handler).serve_forever()
