#!/usr/bin/python3
"""Stand-in for the lab's web application (not the real one): what Whatsapp_Nornevo downloads reports from.
GET /labreport?...&TestID=<ids>&Phead=<0|1> renders a small PDF lab report naming the tests and the header flag (WebPath);
GET /reports/<file> serves the files saved under SAVINGPATH (ReportPath).
Usage: /usr/bin/python3 lab_web.py PORT SAVINGPATH"""
import os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

port, saving_path = int(sys.argv[1]), os.path.realpath(sys.argv[2])


def pdf(lines):
    text = "BT /F1 14 Tf 72 760 Td 18 TL " + " ".join(
        "(%s) '" % line.replace("\\", "\\\\").replace("(", "\\(").replace(")", "\\)") for line in lines) + " ET"
    objects = ["<< /Type /Catalog /Pages 2 0 R >>",
               "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
               "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
               "<< /Length %d >>\nstream\n%s\nendstream" % (len(text), text),
               "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"]
    out, offsets = "%PDF-1.4\n", []
    for number, body in enumerate(objects, 1):
        offsets.append(len(out))
        out += "%d 0 obj\n%s\nendobj\n" % (number, body)
    xref = len(out)
    out += "xref\n0 %d\n0000000000 65535 f \n" % (len(objects) + 1) + "".join("%010d 00000 n \n" % o for o in offsets)
    out += "trailer\n<< /Size %d /Root 1 0 R >>\nstartxref\n%d\n%%%%EOF\n" % (len(objects) + 1, xref)
    return out.encode("latin-1", "replace")


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        if url.path == "/labreport":
            query = parse_qs(url.query)
            if "TestID" not in query:
                return self.send_error(400, "TestID is missing")
            self.answer(pdf(["Lab report", "TestID: " + query["TestID"][0], "Phead: " + query.get("Phead", [""])[0]]))
        elif url.path.startswith("/reports/"):
            name = os.path.realpath(os.path.join(saving_path, unquote(url.path[len("/reports/"):])))
            if not name.startswith(saving_path + os.sep) or not os.path.isfile(name):
                return self.send_error(404)
            with open(name, "rb") as saved:
                self.answer(saved.read())
        else:
            self.send_error(404)

    def answer(self, data):
        self.send_response(200)
        self.send_header("Content-Type", "application/pdf")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


print("lab web application stand-in on port %d, reports from %s" % (port, saving_path), flush=True)
ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
