# Stand-in for the update and report server (launcher-host.example) and the help page host
# (oyun.example): HTTPS on 127.0.0.1:443 with the certificate that kur.sh makes.
# GET serves the files under www/ (a Range request gets 206 and the rest of the file);
# POST /client-log appends each JSON body, one a line, to uretilen/raporlar.jsonl;
# POST /kes makes the next whole answer for a package zip stop halfway, so a resumed download can be tried.
import os, ssl, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

BURASI = os.path.dirname(os.path.abspath(__file__))
KOK = os.path.join(BURASI, "www")
RAPORLAR = os.path.join(BURASI, "uretilen", "raporlar.jsonl")
kilit = threading.Lock()
kes = [False]


class Isleyici(BaseHTTPRequestHandler):
    def do_POST(self):
        govde = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        yol = self.path.split("?")[0]
        if yol == "/client-log":
            with kilit, open(RAPORLAR, "ab") as f:
                f.write(govde.replace(b"\n", b" ") + b"\n")
        elif yol == "/kes":
            kes[0] = True
        else:
            return self.send_error(404)
        self.send_response(204)
        self.end_headers()

    def do_GET(self):
        yol = os.path.normpath(os.path.join(KOK, self.path.split("?")[0].lstrip("/")))
        if not yol.startswith(KOK + os.sep) or not os.path.isfile(yol):
            return self.send_error(404)
        with open(yol, "rb") as f:
            veri = f.read()
        bas = 0
        aralik = self.headers.get("Range", "")
        if aralik.startswith("bytes=") and aralik[6:].split("-")[0].isdigit():
            bas = min(int(aralik[6:].split("-")[0]), len(veri))
        self.send_response(206 if bas else 200)
        if bas:
            self.send_header("Content-Range", "bytes %d-%d/%d" % (bas, len(veri) - 1, len(veri)))
        self.send_header("Content-Length", str(len(veri) - bas))
        self.send_header("Content-Type", "text/html; charset=utf-8" if yol.endswith(".html") else "application/octet-stream")
        self.end_headers()
        with kilit:
            yarim = kes[0] and not bas and yol.endswith(".zip")
            kes[0] = kes[0] and not yarim
        # Told to cut: only half of the body goes out, then the connection closes.
        self.wfile.write(veri[bas:len(veri) // 2] if yarim else veri[bas:])
        self.close_connection = True

    def log_message(self, *a):
        pass


if __name__ == "__main__":
    sunucu = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 443), Isleyici)
    baglam = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    baglam.load_cert_chain(os.path.join(BURASI, "uretilen", "sunucu.crt"), os.path.join(BURASI, "uretilen", "sunucu.key"))
    sunucu.socket = baglam.wrap_socket(sunucu.socket, server_side=True)
    sunucu.serve_forever()
