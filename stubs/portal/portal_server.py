#!/usr/bin/env python3
"""Stand-in for the PELRALIX portal (https://portal.example) and update API (https://api.example)
that the SDK clients call: app status, licence check, update check and download, sponsor campaign
and its click count. Test use only, bound to 127.0.0.1.

Usage: python3 portal_server.py PORT [DATA_JSON]   (PORT 0 picks a free port; default data file:
portal_data.json beside this script). Prints "listening on 127.0.0.1:PORT" once ready.
"""
import base64
import hashlib
import json
import os
import re
import secrets
import struct
import sys
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote, urlsplit

PREFIX = ["api", "v1", "uygulamalar"]
LICENCE_MESSAGE = "Bu test sunucusu lisans doğrulamaz: anahtar reddedildi."


def version(text):
    """Dotted version as a tuple of numbers without trailing zeros, so 1.2 == 1.2.0."""
    parts = [int(m.group()) if m else 0 for m in (re.match(r"\d+", p) for p in (text or "").split("."))]
    while parts and parts[-1] == 0:
        parts.pop()
    return tuple(parts)


def blank_png(width=16, height=9):
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    rows = b"".join(b"\x00" + b"\xff" * 3 * width for _ in range(height))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b""))


class Handler(BaseHTTPRequestHandler):
    data = {}
    package_path = ""
    tokens = {}   # download token -> version it was given for
    clicks = {}   # campaign id -> click count
    placeholder = base64.b64encode(blank_png()).decode("ascii")

    def log_message(self, fmt, *args):
        pass

    def send_json(self, body, status=200):
        raw = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def route(self):
        """(action, app code or campaign id, query) for the SDK's paths, else (None, None, query)."""
        url = urlsplit(self.path)
        parts = [unquote(p) for p in url.path.strip("/").split("/")]
        query = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        if len(parts) == 5 and parts[:3] == PREFIX:
            return parts[4], parts[3], query
        if len(parts) == 6 and parts[:4] == PREFIX + ["sponsor-kampanya"] and parts[5] == "tikla":
            return "tikla", parts[4], query
        return None, None, query

    def do_GET(self):
        action, kod, query = self.route()
        if action == "durum-kontrol":
            self.status(query.get("mevcutSurum", ""))
        elif action == "guncelleme-kontrol":
            self.update_check(kod, query.get("mevcutSurum", ""))
        elif action == "indir":
            self.download(query.get("surum", ""), query.get("jeton", ""))
        elif action == "sponsor-kampanya":
            self.campaign()
        else:
            self.send_json({"mesaj": "Bulunamadı"}, 404)

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        action, target, _ = self.route()
        if action == "lisans-dogrula":
            self.send_json({"gecerliMi": False, "mesaj": LICENCE_MESSAGE}, 403)
        elif action == "tikla" and (self.data.get("kampanya") or {}).get("kampanyaId") == target:
            self.clicks[target] = self.clicks.get(target, 0) + 1
            self.send_json({"kampanyaId": target, "tiklama": self.clicks[target]})
        else:
            self.send_json({"mesaj": "Bulunamadı"}, 404)

    def status(self, asked):
        if version(asked) < version(self.data["minimumSurum"]):
            forced = self.data["zorunluGuncelleme"]
            self.send_json({"aktifMi": False, "durum": "zorunlu_guncelleme", "kapatilsinMi": True, "zorunluGuncellemeMi": True,
                            "mesaj": forced["mesaj"], "yonlendirmeUrl": forced["yonlendirmeUrl"]})
        elif any(version(asked) == version(v) for v in self.data["sonlandirilanSurumler"]):
            self.send_json({"aktifMi": False, "durum": "surum_sonlandirildi", "kapatilsinMi": True, "zorunluGuncellemeMi": False})
        else:
            self.send_json({"aktifMi": True, "durum": "aktif", "kapatilsinMi": False, "zorunluGuncellemeMi": False})

    def update_check(self, kod, asked):
        newest = self.data["sonSurum"]
        if version(asked) >= version(newest["surum"]):
            self.send_json({"guncellemeVar": False, "yeniSurum": newest["surum"]})
            return
        with open(self.package_path, "rb") as f:
            sha = hashlib.sha256(f.read()).hexdigest()
        token = secrets.token_urlsafe(24)
        self.tokens[token] = newest["surum"]
        self.send_json({
            "guncellemeVar": True, "yeniSurum": newest["surum"], "surumSirasi": newest["surumSirasi"],
            "dosyaBoyutuBayt": os.path.getsize(self.package_path), "sha256": sha, "surumNotlari": newest["surumNotlari"],
            "zorunluMu": version(asked) < version(self.data["minimumSurum"]), "indirmeJetonu": token,
            "indirmeUrl": "http://%s/api/v1/uygulamalar/%s/indir?surum=%s&jeton=%s"
                          % (self.headers.get("Host", ""), quote(kod), quote(newest["surum"]), token)})

    def download(self, asked, token):
        if token not in self.tokens:
            self.send_json({"mesaj": "Geçersiz indirme jetonu."}, 403)
            return
        if version(asked) != version(self.tokens[token]):
            self.send_json({"mesaj": "Bu jeton bu sürüm için verilmedi."}, 404)
            return
        self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(os.path.getsize(self.package_path)))
        self.end_headers()
        with open(self.package_path, "rb") as f:
            while block := f.read(65536):
                self.wfile.write(block)

    def campaign(self):
        c = self.data.get("kampanya")
        if not c:
            self.send_json({"aktifKampanyaVarMi": False})
            return
        video = c.get("videoMu", False)   # a video campaign sends its medyaUrl and no image
        self.send_json({"aktifKampanyaVarMi": True, "kampanyaId": c["kampanyaId"], "gorselBase64": None if video else self.placeholder,
                        "videoMu": video, "medyaUrl": c.get("medyaUrl"), "gosterimSuresi": c["gosterimSuresi"],
                        "hedefBaglanti": c["hedefBaglanti"]})


def main():
    if len(sys.argv) not in (2, 3):
        sys.exit("usage: portal_server.py PORT [DATA_JSON]")
    data_path = sys.argv[2] if len(sys.argv) == 3 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "portal_data.json")
    with open(data_path, encoding="utf-8") as f:
        Handler.data = json.load(f)
    Handler.package_path = os.path.join(os.path.dirname(os.path.abspath(data_path)), Handler.data["sonSurum"]["paketDosyasi"])
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print("listening on 127.0.0.1:%d" % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
