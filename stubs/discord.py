#!/usr/bin/env python3
"""Stand-in for Discord's local connection: the discord-ipc-0 socket DiscordPresence connects to.

  discord.py [--record FILE]

Listens in $XDG_RUNTIME_DIR (or the temporary folder), answers the handshake with READY and each
command with its result, and records every frame it receives as one JSON line.
"""
import argparse, json, os, socket, struct, tempfile, threading


def read_exactly(connection, size):
    data = b""
    while len(data) < size:
        chunk = connection.recv(size - len(data))
        if not chunk:
            raise EOFError
        data += chunk
    return data


def send(connection, opcode, body):
    payload = json.dumps(body).encode()
    connection.sendall(struct.pack("<ii", opcode, len(payload)) + payload)


def serve(connection, record):
    with connection:
        try:
            while True:
                opcode, length = struct.unpack("<ii", read_exactly(connection, 8))
                frame = json.loads(read_exactly(connection, length))
                with open(record, "a", encoding="utf-8") as file:
                    file.write(json.dumps({"opcode": opcode, "frame": frame}) + "\n")
                if opcode == 0:
                    send(connection, 1, {"cmd": "DISPATCH", "evt": "READY", "data": {"v": 1, "user": {"username": "stand-in"}}})
                elif opcode == 1:
                    send(connection, 1, {"cmd": frame.get("cmd"), "evt": None, "nonce": frame.get("nonce"),
                                         "data": frame.get("args", {}).get("activity")})
        except (EOFError, ConnectionError):
            pass


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument("--record", default="discord-record.jsonl")
    options = parser.parse_args()
    path = os.path.join(os.environ.get("XDG_RUNTIME_DIR") or tempfile.gettempdir(), "discord-ipc-0")
    if os.path.exists(path):
        os.remove(path)
    listener = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
    listener.bind(path)
    listener.listen()
    while True:
        connection, _ = listener.accept()
        threading.Thread(target=serve, args=(connection, options.record), daemon=True).start()
