#!/usr/bin/env python3
# Stands in for the SSP device: ssp_device.py ADDRESS OUT prints its port, saves downloads to OUT.
import os, sys, tty


def crc(data):
    c = 0xFFFF
    for b in data:
        c ^= b << 8
        for _ in range(8):
            c = ((c << 1) ^ 0x8005 if c & 0x8000 else c << 1) & 0xFFFF
    return c


def byte():
    b = os.read(master, 1)[0]
    if b == 0x7F:
        os.read(master, 1)
    return b


master, slave = os.openpty()
tty.setraw(slave)
print(os.ttyname(slave), flush=True)
phase = None
while True:
    while os.read(master, 1) != b'\x7f':
        pass
    pkt = [byte(), byte()]
    pkt += [byte() for _ in range(pkt[1] + 2)]
    body = bytes(pkt[:-2])
    if pkt[0] & 0x7F != int(sys.argv[1]) or crc(body) != pkt[-2] | pkt[-1] << 8:
        continue
    data, status = body[2:], 0xF0
    if phase == 'header':
        need, phase, done = int.from_bytes(data, 'little'), 'blocks', b''
    elif phase:
        done += data
    elif data == b'\x0b':
        phase = 'header'
    elif data != b'\x11':
        status = 0xF2
    if phase == 'blocks' and len(done) >= need:
        open(sys.argv[2], 'wb').write(done)
        phase = None
    reply = bytes([pkt[0], 1, status])
    reply += crc(reply).to_bytes(2, 'little')
    os.write(master, b'\x7f' + reply.replace(b'\x7f', b'\x7f\x7f'))
