#!/usr/bin/python3
"""Stand-in for the WhatsApp campaign API (not the real service): what Whatsapp_Nornevo posts each report to.
A POST of the campaign JSON is accepted only with the apiKey it is started with (else 401), a destination of
"+91" and ten digits and a media.url that gives back a PDF (else 400); each accepted message is kept in OUTDIR
as one JSON file, and the answer is 200 with a small JSON body.
Usage: /usr/bin/python3 whatsapp_api.py PORT APIKEY OUTDIR"""
import json, os, re, sys, time, urllib.request
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

port, api_key, outdir = int(sys.argv[1]), sys.argv[2], sys.argv[3]
os.makedirs(outdir, exist_ok=True)


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        try:
            message = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
        except ValueError:
            return self.answer(400, "the body is not JSON")
        if message.get("apiKey") != api_key:
            return self.answer(401, "invalid apiKey")
        if not re.fullmatch(r"\+91\d{10}", str(message.get("destination"))):
            return self.answer(400, "destination must be +91 and ten digits")
        try:
            with urllib.request.urlopen(message["media"]["url"], timeout=10) as media:
                is_pdf = media.read(5) == b"%PDF-"
        except Exception:
            is_pdf = False
        if not is_pdf:
            return self.answer(400, "media.url gives no PDF")
        with open(os.path.join(outdir, "%d.json" % time.time_ns()), "w") as kept:
            json.dump(message, kept, indent=2)
        self.answer(200, "Campaign message queued")

    def answer(self, status, text):
        body = json.dumps({"success": status == 200, "message": text}).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


print("WhatsApp campaign API stand-in on port %d, messages in %s" % (port, outdir), flush=True)
ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
