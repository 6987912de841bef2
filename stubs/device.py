#!/usr/bin/env python3
"""Stand-in for the PIC32 board, which these machines lack.

python3 stubs/device.py PATH opens a pseudo-terminal in raw mode, links its slave end at PATH
and serves the frames that Programmer.WriteComm sends: ':' then hex pairs of a length n, a
24-bit address high byte first, a command, n payload bytes and a checksum. It prints one line
for each frame (command, address, bytes). Its memory lives only while it runs.
"""
import os
import signal
import sys
import tty

OK = b".\r\n"


def answer(memory, command, address, payload):
    if command == 0x03:  # start (0x05) or end (0x07)
        return OK
    if command == 0x06:  # erase the audio messages
        memory.clear()
        return OK
    if command == 0x01:  # write
        for i, value in enumerate(payload):
            memory[address + i] = value
        return OK
    if command == 0x05:  # read payload[0] bytes
        data = "".join("%02X" % memory.get(address + i, 0xFF) for i in range(payload[0]))
        return data.encode() + OK
    return b""


def serve(master, memory, pending):
    """Answers every whole frame in pending and returns what is left of it."""
    while True:
        start = pending.find(b":")
        if start < 0:
            return b""
        pending = pending[start:]
        if len(pending) < 3:
            return pending
        try:
            size = 1 + 2 * (int(pending[1:3], 16) + 6)
            if len(pending) < size:
                return pending
            frame = bytes.fromhex(pending[1:size].decode())
        except ValueError:
            pending = pending[1:]
            continue
        pending = pending[size:]
        if sum(frame) % 256 != 0:
            continue
        command, address, payload = frame[4], int.from_bytes(frame[1:4], "big"), frame[5:-1]
        print("%02X %06X %s" % (command, address, payload.hex().upper()), flush=True)
        os.write(master, answer(memory, command, address, payload))


def main():
    path = sys.argv[1]
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(path):
        os.remove(path)
    os.symlink(os.ttyname(slave), path)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print("ready " + path, flush=True)
    memory, pending = {}, b""
    try:
        while True:
            pending = serve(master, memory, pending + os.read(master, 4096))
    finally:
        os.remove(path)


if __name__ == "__main__":
    main()
