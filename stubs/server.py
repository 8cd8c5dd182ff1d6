# Stand-in for the vendor's server (licence, billing, analytics, updates): answers what FartMac sends, on 127.0.0.1.
"""Usage: python3 stubs/server.py PORT [--lifetime 1900] [--monthly 299] [--currency eur] [--version 1.0.0] [--exp NAME]

Billing answers unpaid (every order stays pending) and the licence server refuses every key."""
import argparse
import json
import secrets
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse

PLANS = ("lifetime", "monthly")


def main():
    p = argparse.ArgumentParser()
    p.add_argument("port", type=int)
    p.add_argument("--lifetime", type=int, default=1900, help="lifetime price in minor units")
    p.add_argument("--monthly", type=int, default=299, help="monthly price in minor units")
    p.add_argument("--currency", default="eur")
    p.add_argument("--version", default="1.0.0", help="the newest Windows version on offer")
    p.add_argument("--exp", default="prix-a", help="the pricing experiment every install is put in")
    args = p.parse_args()
    orders = {}

    class Handler(BaseHTTPRequestHandler):
        def answer(self, code, body):
            data = json.dumps(body).encode()
            self.send_response(code)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(data)))
            # The connection closes after each answer; unless told, Mono's HttpClient may send its next request on it.
            self.send_header("Connection", "close")
            self.end_headers()
            self.wfile.write(data)

        def do_GET(self):
            url = urlparse(self.path)
            if url.path == "/api/prices":
                prices = {"exp": args.exp}
                for plan in PLANS:
                    prices[plan] = {"amount": getattr(args, plan), "currency": args.currency}
                return self.answer(200, prices)
            if url.path == "/api/v1/version":
                return self.answer(200, {"windows": {"version": args.version}})
            self.answer(404, {"error": "not_found"})

        def do_POST(self):
            try:
                body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
            except ValueError:
                return self.answer(400, {"error": "bad_json", "message": "The request is not JSON."})
            path = urlparse(self.path).path
            if path == "/api/v1/checkout":
                if body.get("plan") not in PLANS:
                    return self.answer(400, {"error": "bad_plan", "message": "Unknown plan: %s." % body.get("plan")})
                licence, claim = "lic_" + secrets.token_hex(8), secrets.token_urlsafe(16)
                orders[licence] = {"claim": claim, "plan": body["plan"], "u": body.get("u")}
                url = "https://pay.example/checkout/%s?lang=%s" % (licence, body.get("lang") or "en")
                return self.answer(200, {"url": url, "license": licence, "claim": claim})
            if path == "/api/claim":
                order = orders.get(body.get("license"))
                if order is None or order["claim"] != body.get("claim"):
                    return self.answer(404, {"error": "unknown_order"})
                return self.answer(200, {"status": "pending"})
            if path == "/api/v1/activate":
                return self.answer(404, {"error": "unknown_key"})
            if path == "/api/v1/deactivate":
                return self.answer(200, {})
            if path == "/api/e":
                print("event %s u=%s lang=%s src=%s" % (body.get("e"), body.get("u"), body.get("lang"), body.get("src")), flush=True)
                return self.answer(200, {})
            self.answer(404, {"error": "not_found"})

        def log_message(self, format, *a):
            pass

    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("FartMac server stand-in on http://127.0.0.1:%d" % args.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
