#!/usr/bin/env python3
"""Stand-in for the RenneVik account gateway (not the real service), for tries and tests here.

Serves GET /api/gateway.php?action=...&payload=... on 127.0.0.1 at the port given on the command
line (0 picks a free one; the address is printed once it listens). The payload is base64url JSON
without padding, as AccountApi.CallGateway sends it. State lives in memory only. It sends no mail,
so send_code answers the code as debug_code. It grants no trial and takes no payment: every
subscription it reports is inactive, and nothing here can change that.
"""
import base64
import json
import random
import sys
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

codes = {}      # gmail -> last code sent
accounts = {}   # gmail -> {"full_name", "gmail"}
payments = {}   # reference -> gmail
INACTIVE = {"active": False, "ends_at": None}


def decode(payload):
    data = json.loads(base64.urlsafe_b64decode(payload + "=" * (-len(payload) % 4)))
    if not isinstance(data, dict):
        raise ValueError("payload is not an object")
    return data


def account_reply(account):
    return {"ok": True, "device": account, "subscription": INACTIVE}


def handle(action, p, base):
    gmail = str(p.get("gmail", "")).strip().lower()
    if action == "send_code":
        codes[gmail] = f"{random.randrange(1000000):06d}"
        return {"ok": True, "message": f"Code envoyé à {gmail}.", "debug_code": codes[gmail]}
    if action == "register":
        if not gmail or codes.get(gmail) != p.get("verification_code"):
            return {"ok": False, "error": "Code de vérification incorrect."}
        accounts[gmail] = {"full_name": p.get("full_name", ""), "gmail": gmail}
        return account_reply(accounts[gmail])
    if action in ("license", "subscribe") and gmail not in accounts:
        return {"ok": False, "error": "Compte inconnu."}
    if action == "license":
        return account_reply(accounts[gmail])
    if action == "subscribe":
        reference = uuid.uuid4().hex
        payments[reference] = gmail
        return {"ok": True, "reference": reference, "checkout_url": f"{base}/checkout?reference={reference}"}
    if action == "payment_status":
        if p.get("reference") not in payments:
            return {"ok": False, "error": "Référence de paiement inconnue."}
        return {"ok": True, "subscription": INACTIVE}
    return {"ok": False, "error": "Action inconnue."}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path == "/checkout":
            self.send(200, "text/html; charset=utf-8",
                      "<p>Stand-in du portail de paiement : aucun paiement ne peut être fait ici.</p>")
            return
        if url.path != "/api/gateway.php":
            self.send(404, "text/plain; charset=utf-8", "not found")
            return
        try:
            p = decode(query.get("payload", ""))
        except ValueError:
            reply = {"ok": False, "error": "Requête illisible."}
        else:
            host, port = self.server.server_address[:2]
            reply = handle(query.get("action", ""), p, f"http://{host}:{port}")
        self.send(200 if reply["ok"] else 400, "application/json", json.dumps(reply))

    def send(self, status, content_type, text):
        body = text.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print(f"http://127.0.0.1:{server.server_address[1]}", flush=True)
    server.serve_forever()
