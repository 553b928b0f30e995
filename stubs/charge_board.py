#!/usr/bin/env python3
# Stand-in for the charging board on the serial port (ChargeSerialPort / cnComm).
# Makes a pty, links it as COM{n} (argv[1], default 3) in the working folder, where
# System.IO.Ports opens "COM3" as a relative path; echoes each 4-byte command and prints it.
import os, signal, sys, tty

name = "COM" + (sys.argv[1] if len(sys.argv) > 1 else "3")
signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
master, slave = os.openpty()
tty.setraw(slave)
if os.path.lexists(name):
    os.remove(name)
os.symlink(os.ttyname(slave), name)
print("charge board on " + name, flush=True)
data = b""
try:
    while True:
        data += os.read(master, 64)
        while len(data) >= 4:
            command, data = data[:4], data[4:]
            os.write(master, command)
            print(command.hex().upper(), flush=True)
except (KeyboardInterrupt, SystemExit):
    pass
finally:
    os.remove(name)
