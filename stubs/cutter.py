#!/usr/bin/env python3
"""A stand-in vinyl cutter on a pseudo-terminal, for trying Serial (src/Serial.cs) without a cutter.

Usage:  python3 stubs/cutter.py RECORD [SPEED]        (SPEED defaults to 9600)

It opens a pseudo-terminal and prints its slave path (/dev/pts/N) as the first line of its output;
type that path as the port. Like a cutter whose serial line is set to SPEED, it answers the HP-GL
identification query "OI;" with its name and a carriage return, but only while the port is set to
SPEED: at any other speed a real cutter reads garbage and stays silent. Every byte it receives is
appended to the file RECORD. It runs until it is stopped or the process that started it ends.
"""
import os, pty, select, sys, termios, time

record, speed = sys.argv[1], int(sys.argv[2]) if len(sys.argv) > 2 else 9600
master, slave = pty.openpty()
print(os.ttyname(slave), flush=True)
# The slave is closed again: the program opens it like any port, and the pty master reads the
# speed the program set on it.
os.close(slave)
parent, heard = os.getppid(), b""
with open(record, "ab") as out:
    while os.getppid() == parent:
        if not select.select([master], [], [], 1)[0]:
            continue
        try:
            data = os.read(master, 4096)
        except OSError:
            time.sleep(0.05)  # no one has the port open
            continue
        out.write(data)
        out.flush()
        heard = (heard + data)[-16:]
        if b"OI;" in heard:
            heard = b""
            if termios.tcgetattr(master)[5] == getattr(termios, f"B{speed}"):
                os.write(master, b"STAND-IN CUTTER\r")
