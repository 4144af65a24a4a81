#!/usr/bin/env python3
"""Stand-in for the download server and its file server: answers each client on TCP 8001 of 127.0.0.1
with the file server's base address once it has read the client's version line, and serves a folder
of map files (<map>/Info/..., <map>/server.zip, <map>/client.zip) over HTTP on 127.0.0.1.
LATENCY (seconds) delays the answer on TCP 8001, as a server across a network would.
Usage: bfdlserver.py FOLDER [HTTP_PORT [LATENCY]]"""
import functools
import http.server
import socket
import sys
import threading
import time

folder = sys.argv[1]
http_port = int(sys.argv[2]) if len(sys.argv) > 2 else 8080
latency = float(sys.argv[3]) if len(sys.argv) > 3 else 0
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
files = http.server.ThreadingHTTPServer(("127.0.0.1", http_port), handler)
threading.Thread(target=files.serve_forever, daemon=True).start()

base_address = "http://127.0.0.1:%d/" % http_port
server = socket.create_server(("127.0.0.1", 8001))
print("listening on TCP 8001, files at " + base_address, flush=True)
while True:
    client, _ = server.accept()
    with client:
        client.recv(100)
        time.sleep(latency)
        client.sendall(base_address.encode("ascii"))
