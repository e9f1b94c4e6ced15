# Sustituto local del sitio web del SAT (www.sat.gob.mx): un proxy HTTP en 127.0.0.1 que
# responde a cualquier URL con el archivo de stubs/sat/ en la ruta de esa URL, o 404.
# Uso: python3 stubs/sitio_sat.py <puerto>; el programa llega a él con http_proxy.
import functools, http.server, os, sys, urllib.parse


class Manejador(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        return super().translate_path(urllib.parse.urlsplit(path).path)


carpeta = os.path.join(os.path.dirname(os.path.abspath(__file__)), "sat")
http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])),
                                functools.partial(Manejador, directory=carpeta)).serve_forever()
