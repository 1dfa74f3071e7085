#!/usr/bin/env python3
"""Stand-in for the device: its bootloader in MODBUS-IAP and GPS-IAP, on stdin/stdout.

device.sh runs it on one end of a pty pair made by socat; the program opens the other end.
It keeps boot or application mode and a flash image, answers each request in one write (with
--split, its first four bytes and then the rest, as a slow line delivers it) and leaves a frame
with a bad CRC, or for another address, unanswered. When the application is started (MODBUS
0x26, GPS A4) the image, as long as the stored size, is written to --image.
"""
import argparse
import os
import select
import time


def crc16(data):
    """CRC-16/MODBUS; Gps_CheckSum computes the same value."""
    crc = 0xFFFF
    for b in data:
        crc ^= b
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return crc


class Bootloader:
    def __init__(self, opts):
        self.opts = opts
        self.boot = False
        self.flash = bytearray()
        self.size = 0
        self.block = 512

    def erase(self, size):
        self.size = size
        self.flash = bytearray(b'\xff' * size)

    def store(self, at, data):
        if len(self.flash) < at + len(data):
            self.flash.extend(b'\xff' * (at + len(data) - len(self.flash)))
        self.flash[at:at + len(data)] = data

    def run_app(self):
        self.boot = False
        with open(self.opts.image, 'wb') as f:
            f.write(self.flash[:self.size])

    def modbus(self, frame):
        """[addr, 0x15, cmd, len, payload, crc lo, crc hi] -> reply or None."""
        addr, cmd, body = frame[0], frame[2], frame[4:-2]
        if addr != self.opts.addr:
            return None
        if cmd == 0x20:
            self.boot = True
            payload = b'BOOT'
        elif cmd == 0x27:
            payload = b'BOOT' if self.boot else b'APP!'
        elif not self.boot:
            return None
        elif cmd == 0x21:
            payload = self.opts.markcode.encode('ascii') + self.opts.version.to_bytes(2, 'big')
        elif cmd == 0x22:
            self.erase(int.from_bytes(body[:4], 'big'))
            payload = body[:4]
        elif cmd in (0x23, 0x24):
            at, data = int.from_bytes(body[:4], 'big'), body[5:5 + body[4]]
            if cmd == 0x23:
                self.store(at, data)
                same = True
            else:
                same = self.flash[at:at + len(data)] == data
            payload = body[:4] + (b'OK' if same else b'NG')
        elif cmd == 0x25:
            sent = int.from_bytes(body[4:6], 'big')
            payload = b'OK' if crc16(self.flash[:self.size]) == sent else b'NG'
        elif cmd == 0x26:
            self.run_app()
            payload = b'OK'
        else:
            return None
        reply = bytes([addr, 0x15, cmd | 0xC0, len(payload) + 6]) + payload
        crc = crc16(reply)
        return reply + bytes([crc & 0xFF, crc >> 8])

    def gps(self, frame):
        """[55 AA, cmd, len hi, lo, payload, crc hi, lo, 77 EE] -> reply or None."""
        cmd, payload = frame[2], frame[5:-4]
        if cmd == 0xA0:
            self.boot = True
            cmd = 0xA1
        elif not self.boot:
            return None
        elif cmd == 0xA2:
            self.block = int.from_bytes(payload[0:2], 'big')
            self.erase(int.from_bytes(payload[4:8], 'big'))
        elif cmd == 0xA3:
            self.store(int.from_bytes(payload[0:2], 'big') * self.block, payload[2:])
            payload = payload[0:2]
        elif cmd == 0xA4:
            self.run_app()
        else:
            return None
        body = bytes([cmd]) + len(payload).to_bytes(2, 'big') + payload
        return b'\x55\xAA' + body + crc16(body).to_bytes(2, 'big') + b'\x77\xEE'

    def take(self, buf):
        """Takes whole frames off the front of buf; returns the replies."""
        replies = []
        while len(buf) >= 2:
            if buf[0] == 0x55 and buf[1] == 0xAA:
                if len(buf) < 5:
                    break
                n = 5 + int.from_bytes(buf[3:5], 'big') + 4
                if len(buf) < n:
                    break
                frame = bytes(buf[:n])
                if frame[-2:] == b'\x77\xEE' and crc16(frame[2:-4]) == int.from_bytes(frame[-4:-2], 'big'):
                    replies.append(self.gps(frame))
            elif buf[1] == 0x15 and len(buf) >= 4 and buf[3] >= 6:
                n = buf[3]
                if len(buf) < n:
                    break
                frame = bytes(buf[:n])
                if crc16(frame[:-2]) == frame[-2] | frame[-1] << 8:
                    replies.append(self.modbus(frame))
            elif buf[1] == 0x15 and len(buf) < 4:
                break
            else:
                n = 1
            del buf[:n]
        return [r for r in replies if r]


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument('--image', required=True, help='file the application image is written to')
    parser.add_argument('--addr', type=lambda s: int(s, 16), default=0x0F, help='MODBUS address, hex (0F)')
    parser.add_argument('--markcode', default='8603', help='marking code, 4 characters (8603)')
    parser.add_argument('--version', type=int, default=1, help='hardware version (1)')
    parser.add_argument('--split', type=int, default=0, help='ms between a reply\'s first four bytes and the rest (0)')
    opts = parser.parse_args()
    device = Bootloader(opts)
    buf = bytearray()
    while True:
        # A partial frame that stays incomplete for 0.5 s is dropped, as between frames.
        if not select.select([0], [], [], 0.5)[0]:
            buf.clear()
            continue
        data = os.read(0, 4096)
        if not data:
            break
        buf += data
        for reply in device.take(buf):
            if opts.split:
                os.write(1, reply[:4])
                time.sleep(opts.split / 1000)
                reply = reply[4:]
            os.write(1, reply)


if __name__ == '__main__':
    main()
