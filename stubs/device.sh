#!/bin/sh
# Starts the device stand-in (bootloader.py) on a pty pair made by socat. The other end is
# linked to the port name the program opens, /dev/ttyUSB0 unless given first.
# usage: stubs/device.sh [port] --image FILE [--addr 0F] [--markcode 8603] [--version 1] [--split MS]
port=${1:-/dev/ttyUSB0}
[ $# -gt 0 ] && shift
exec socat PTY,link="$port",raw,echo=0 EXEC:"python3 $(dirname "$0")/bootloader.py $*",pty,raw,echo=0
