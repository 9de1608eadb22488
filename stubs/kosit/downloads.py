#!/usr/bin/env python3
"""Stand-in of the two download services that the first-time KoSIT setup asks.

The real services (the Java runtime's release API and the code host's release API) can't be
reached here. This one listens on 127.0.0.1 at the port given on the command line (0 picks a free
one) and prints its base address on its first line; XREVIEWER_DOWNLOAD_URL points the program at
it. It answers the three release questions with the fields KositValidator reads and serves the
files they link to, built when it starts:

- a JRE zip holding jre-stub/bin/java.exe, a launcher compiled from launcher.cs with mcs that
  hands on to the validator stand-in stubs/kosit/java.exe,
- the placeholder validator-stub-standalone.jar,
- a configuration zip holding the placeholder scenarios.xml.

The SHA-256 sums in the answers are computed from the bytes served. Any other path gets 404.

    python3 stubs/kosit/downloads.py 8090
"""
import hashlib
import io
import json
import os
import subprocess
import sys
import tempfile
import zipfile
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlsplit

HERE = os.path.dirname(os.path.realpath(__file__))


def launcher():
    """Compiles launcher.cs with the absolute path of the validator stand-in; returns the bytes."""
    with open(os.path.join(HERE, "launcher.cs"), encoding="utf-8") as source:
        code = source.read().replace("SCRIPT_PATH", os.path.join(HERE, "java.exe"))
    with tempfile.TemporaryDirectory() as work:
        with open(os.path.join(work, "launcher.cs"), "w", encoding="utf-8") as target:
            target.write(code)
        subprocess.run(["mcs", "-nologo", "-out:" + os.path.join(work, "java.exe"),
                        os.path.join(work, "launcher.cs")], check=True)
        with open(os.path.join(work, "java.exe"), "rb") as built:
            return built.read()


def zipped(entries):
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w") as archive:
        for name, data in entries.items():
            archive.writestr(name, data)
    return buffer.getvalue()


def read(name):
    with open(os.path.join(HERE, name), "rb") as source:
        return source.read()


FILES = {
    "OpenJDK17U-jre_x64_windows_hotspot_stub.zip": zipped({"jre-stub/bin/java.exe": launcher()}),
    "validator-stub-standalone.jar": read("validator-stub-standalone.jar"),
    "xrechnung-configuration-stub.zip": zipped({"scenarios.xml": read("scenarios.xml")}),
}


def asset(base, name):
    return {"name": name, "browser_download_url": base + "/files/" + name,
            "digest": "sha256:" + hashlib.sha256(FILES[name]).hexdigest()}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        base = "http://%s:%d" % self.server.server_address
        path = urlsplit(self.path).path
        if path == "/v3/assets/latest/17/hotspot":
            name = "OpenJDK17U-jre_x64_windows_hotspot_stub.zip"
            answer = [{"binary": {"package": {"name": name, "link": base + "/files/" + name,
                                              "checksum": hashlib.sha256(FILES[name]).hexdigest()}}}]
        elif path == "/repos/itplr-kosit/validator/releases/latest":
            answer = {"assets": [asset(base, "validator-stub-standalone.jar")]}
        elif path == "/repos/itplr-kosit/validator-configuration-xrechnung/releases/latest":
            answer = {"assets": [asset(base, "xrechnung-configuration-stub.zip")]}
        elif path.startswith("/files/") and path[7:] in FILES:
            self.send(FILES[path[7:]], "application/octet-stream")
            return
        else:
            self.send_error(404)
            return
        self.send(json.dumps(answer).encode("utf-8"), "application/json; charset=utf-8")

    def send(self, data, content_type):
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    server = HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print("http://127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()
