#!/usr/bin/env python3
"""Stand-in of the online e-invoice validation service that OnlineValidator calls.

The real service runs the official rule sets; this one answers from the plain check in
stubs/xrechnung_check.py. It listens on 127.0.0.1 at the port given on the command line (0 picks a
free one) and prints its address. It takes a multipart POST with the file field "erechnung" and
answers {"validation": {"valid", "acceptable", "validityExplanation", "acceptabilityExplanation",
"report"}}.

    python3 stubs/online-validator/server.py 8089
"""
import email
import email.policy
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

sys.path.insert(0, os.path.join(os.path.dirname(os.path.realpath(__file__)), ".."))
import xrechnung_check  # noqa: E402


def upload(content_type, body):
    """Returns (file name, bytes) of the form field "erechnung", or None."""
    message = email.message_from_bytes(b"Content-Type: " + content_type.encode() + b"\r\n\r\n" + body,
                                       policy=email.policy.HTTP)
    if not message.is_multipart():
        return None
    for part in message.iter_parts():
        if part.get_param("name", header="content-disposition") == "erechnung":
            return part.get_filename() or "", part.get_payload(decode=True)
    return None


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != "/api/validate":
            self.send_error(404)
            return
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        found = upload(self.headers.get("Content-Type", ""), body)
        if found is None:
            self.send_error(400, "Feld 'erechnung' fehlt")
            return
        result = xrechnung_check.check(found[1], found[0])
        text = xrechnung_check.explanation(result)
        answer = {"validation": {"valid": result["valid"], "acceptable": result["valid"],
                                 "validityExplanation": text, "acceptabilityExplanation": text,
                                 "report": xrechnung_check.report_html(result)}}
        data = json.dumps(answer).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    server = HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print("http://127.0.0.1:%d/api/validate" % server.server_address[1], flush=True)
    server.serve_forever()
