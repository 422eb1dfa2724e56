#!/usr/bin/env python3
"""Stand-in for the MeltaRia reporting service, for tests and tries on this machine only.

POST /v1/installer-events with {"events": [...]}: a body that is not JSON, has no events list, or holds
an event that is not an object with a string event_id gets 400; otherwise each event not stored
before (by event_id) is appended as one JSON line to .standin/received.jsonl, and the answer is
200 {"accepted": true}. --paused answers 200 {"accepted": false} and stores nothing; --retry-after N
answers 429 with Retry-After: N. Other paths get 404. Served over HTTPS on port 8443 with the
certificate that stubs/start-report-server.sh makes.
"""
import argparse
import json
import os
import ssl
from http.server import BaseHTTPRequestHandler, HTTPServer

STATE = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", ".standin")
RECEIVED = os.path.join(STATE, "received.jsonl")


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path != "/v1/installer-events":
            return self.answer(404, {"error": "not found"})
        try:
            events = json.loads(body.decode("utf-8"))["events"]
        except (ValueError, KeyError, TypeError):
            events = None
        if not isinstance(events, list) or not all(
                isinstance(e, dict) and isinstance(e.get("event_id"), str) for e in events):
            return self.answer(400, {"error": "bad batch"})
        if ARGS.retry_after is not None:
            return self.answer(429, {"error": "rate limited"}, {"Retry-After": str(ARGS.retry_after)})
        if ARGS.paused:
            return self.answer(200, {"accepted": False})
        stored = set()
        if os.path.exists(RECEIVED):
            with open(RECEIVED, encoding="utf-8") as f:
                stored = {json.loads(line)["event_id"] for line in f if line.strip()}
        with open(RECEIVED, "a", encoding="utf-8") as f:
            for event in events:
                if event["event_id"] not in stored:
                    stored.add(event["event_id"])
                    f.write(json.dumps(event) + "\n")
        self.answer(200, {"accepted": True})

    def answer(self, status, payload, headers=None):
        data = json.dumps(payload).encode("utf-8")
        self.send_response(status)
        for name, value in (headers or {}).items():
            self.send_header(name, value)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--paused", action="store_true")
    parser.add_argument("--retry-after", type=int)
    ARGS = parser.parse_args()
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(STATE, "cert.pem"), os.path.join(STATE, "key.pem"))
    server = HTTPServer(("127.0.0.1", 8443), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
