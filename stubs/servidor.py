#!/usr/bin/env python3
"""Stand-in for the EvvoMex update server (actualizador.evvomex.es), which can't be had here.

    python3 stubs/servidor.py PORT [FOLDER]

Serves FOLDER (default: stubs/servidor beside this file) on 127.0.0.1:PORT. Point the program at
it with EVVOMEX_SERVIDOR=http://127.0.0.1:PORT/ (Python 3 standard library only).
- Every */LISTA.txt under descargas/ is computed from the files of its folder:
  name|bytes|sha256|description, the packages being the files that are not .txt; the
  description comes from an optional descripciones.txt there (name|text) or is the name.
  A folder with no packages of its own (a family such as android/israel) lists those of its
  subfolders, each named folder/name.
- Files are served with Range (206 + Content-Range), so downloads can resume.
- api/version/wince answers with the file api/version/wince.json.
- api/pedido (the order check) is always refused: "NO" and the reason on the second line.
"""
import hashlib
import os
import re
import sys
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

RAIZ = os.path.abspath(sys.argv[2] if len(sys.argv) > 2 else
                       os.path.join(os.path.dirname(os.path.abspath(__file__)), "servidor"))
NEGATIVA = ("NO\nEste es el servidor de pruebas: no comprueba pedidos. "
            "Con él no se puede pasar la comprobación del pedido.\n")


def lista(carpeta):
    filas = paquetes(carpeta)
    if not filas:  # una familia sin paquetes propios: los de sus carpetas, carpeta/nombre
        for d in sorted(os.listdir(carpeta)):
            if os.path.isdir(os.path.join(carpeta, d)):
                filas += [d + "/" + f for f in paquetes(os.path.join(carpeta, d))]
    return ("\n".join(filas) + "\n").encode("utf-8")


def paquetes(carpeta):
    desc = {}
    d = os.path.join(carpeta, "descripciones.txt")
    if os.path.isfile(d):
        with open(d, encoding="utf-8") as f:
            for l in f:
                if "|" in l:
                    n, t = l.rstrip("\r\n").split("|", 1)
                    desc[n.strip()] = t.strip()
    filas = []
    for n in sorted(os.listdir(carpeta)):
        p = os.path.join(carpeta, n)
        if not os.path.isfile(p) or n.lower().endswith(".txt"):
            continue
        with open(p, "rb") as f:
            datos = f.read()
        filas.append("%s|%d|%s|%s" % (n, len(datos), hashlib.sha256(datos).hexdigest(), desc.get(n, n)))
    return filas


class Servidor(BaseHTTPRequestHandler):
    def log_message(self, *a):  # callado
        pass

    def responder(self, codigo, cuerpo, tipo="text/plain; charset=utf-8", cabeceras=()):
        self.send_response(codigo)
        self.send_header("Content-Type", tipo)
        self.send_header("Content-Length", str(len(cuerpo)))
        for k, v in cabeceras:
            self.send_header(k, v)
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(cuerpo)

    def do_HEAD(self):
        self.do_GET()

    def do_GET(self):
        ruta = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path).lstrip("/")
        if ruta == "api/pedido":
            return self.responder(200, NEGATIVA.encode("utf-8"))
        if ruta == "api/version/wince":
            ruta, tipo = "api/version/wince.json", "application/json; charset=utf-8"
        else:
            tipo = "text/plain; charset=utf-8" if ruta.endswith(".txt") else "application/octet-stream"
        fichero = os.path.abspath(os.path.join(RAIZ, ruta))
        if not fichero.startswith(RAIZ + os.sep):
            return self.responder(404, b"no\n")
        if ruta.startswith("descargas/") and os.path.basename(fichero) == "LISTA.txt" \
                and os.path.isdir(os.path.dirname(fichero)):
            return self.responder(200, lista(os.path.dirname(fichero)))
        if not os.path.isfile(fichero):
            return self.responder(404, b"no existe\n")
        with open(fichero, "rb") as f:
            datos = f.read()
        m = re.match(r"bytes=(\d*)-(\d*)$", self.headers.get("Range", "").strip())
        if m and (m.group(1) or m.group(2)):
            total = len(datos)
            if m.group(1):
                desde = int(m.group(1))
                hasta = min(int(m.group(2)), total - 1) if m.group(2) else total - 1
            else:
                desde, hasta = max(0, total - int(m.group(2))), total - 1
            if desde >= total or desde > hasta:
                return self.responder(416, b"", tipo, [("Content-Range", "bytes */%d" % total)])
            return self.responder(206, datos[desde:hasta + 1], tipo,
                                  [("Content-Range", "bytes %d-%d/%d" % (desde, hasta, total)),
                                   ("Accept-Ranges", "bytes")])
        self.responder(200, datos, tipo, [("Accept-Ranges", "bytes")])


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Servidor).serve_forever()
