#!/usr/bin/env python3
"""Stand-in for EvririaGestión's local server, which is not part of this project.

Usage: servidor.py HOST PUERTO. Serves the files of its own folder on that address and exits
cleanly when its standard input closes, which is how the desktop host asks it to stop.
"""
import functools
import http.server
import os
import sys
import threading

host, puerto = sys.argv[1], int(sys.argv[2])
carpeta = os.path.dirname(os.path.abspath(__file__))
servidor = http.server.ThreadingHTTPServer(
    (host, puerto),
    functools.partial(http.server.SimpleHTTPRequestHandler, directory=carpeta))
threading.Thread(target=servidor.serve_forever, daemon=True).start()
sys.stdin.read()
servidor.shutdown()
servidor.server_close()
