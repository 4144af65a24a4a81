#!/usr/bin/env python3
"""Stand-in for the game server's query port: answers GameSpy v2 queries on UDP 29900 of 127.0.0.1
with the map name given on the command line (it may hold spaces)."""
import socket
import sys

map_name = " ".join(sys.argv[1:])
rules = {"hostname": "BFDL test server", "mapname": map_name, "gametype": "gpm_cq",
         "numplayers": "0", "maxplayers": "16"}
server = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
server.bind(("127.0.0.1", 29900))
print("listening on UDP 29900", flush=True)
while True:
    query, client = server.recvfrom(1024)
    if query[:3] != b"\xfe\xfd\x00" or len(query) < 7:
        continue
    answer = b"\x00" + query[3:7]
    for key, value in rules.items():
        answer += key.encode() + b"\0" + value.encode() + b"\0"
    server.sendto(answer + b"\0", client)
