# Stand-in for the ticket server's upload endpoint (the real server cannot be had here).
# python3 stubs/ticket_server.py PORT FOLDER: listens on 127.0.0.1:PORT; a multipart/form-data POST
# whose part named "upload" is not empty is stored as FOLDER/<file name after '#' in the part's
# filename>, the request's headers beside it as <that name>.headers, and answered 200 DONE;
# anything else gets 400.
import os
import re
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


def find_upload(body, boundary):
    for part in body.split(b"--" + boundary):
        head, sep, data = part.partition(b"\r\n\r\n")
        disposition = re.search(rb'content-disposition:[^\r\n]*\bname="upload"[^\r\n]*\bfilename="([^\r\n]*)"', head, re.I)
        if sep and disposition:
            return disposition.group(1).decode("utf-8").rsplit("#", 1)[-1], data[:-2] if data.endswith(b"\r\n") else data
    return None, b""


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # answers Expect: 100-continue

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        boundary = re.search(r'multipart/form-data;\s*boundary="?([^";]+)"?', self.headers.get("Content-Type", ""), re.I)
        name, data = find_upload(body, boundary.group(1).encode()) if boundary else (None, b"")
        name = os.path.basename(name or "")
        if not name or not data:
            return self.answer(400, b"no upload")
        with open(os.path.join(FOLDER, name), "wb") as f:
            f.write(data)
        with open(os.path.join(FOLDER, name + ".headers"), "w", encoding="utf-8") as f:
            f.writelines("%s: %s\n" % (key, value) for key, value in self.headers.items())
        self.answer(200, b"DONE")

    def answer(self, status, text):
        self.send_response(status)
        self.send_header("Content-Length", str(len(text)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(text)


if __name__ == "__main__":
    FOLDER = sys.argv[2]
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
