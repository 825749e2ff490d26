#!/usr/bin/env python3
# Stands in for the ID card in a PC/SC reader: a T=0 card holding MF / DF "ID" / EF 0101 (text
# records) and EF 0102 (photo), built from an ID card file (stubs/data/idcard*.txt). It speaks
# vpcd's TCP protocol (the virtual reader of vsmartcard-vpcd, 127.0.0.1:35963): every message is a
# 2-byte big-endian length and its bytes; one byte is a control (0 power off, 1 on, 2 reset,
# 4 ATR wanted), anything longer is a command APDU answered with its response APDU.
# usage: vpcd_card.py CARDFILE [PORT]
import os, socket, sys, time

ATR = bytes.fromhex('3B0449443031')  # T=0 only, historical bytes "ID01"


def load(path):
    """EF 0101: 5 header bytes, then per line of the file a record {tag, 0, length, UTF-8 value},
    ended by a 0 tag; EF 0102: 5 header bytes, then the photo the Photo= line names."""
    recs, photo, tag = b'', b'', 0
    for line in open(path, encoding='utf-8').read().splitlines():
        if '=' not in line or line.startswith('#'):
            continue
        k, v = line.split('=', 1)
        if k == 'Photo':
            photo = open(os.path.join(os.path.dirname(path), v), 'rb').read()
            continue
        v, tag = v.encode(), tag + 1
        recs += bytes([tag, 0, len(v)]) + v
    head = lambda fid, body: b'ID' + bytes([fid & 0xFF]) + len(body).to_bytes(2, 'big') + body
    return {0x0101: head(0x0101, recs + b'\0'), 0x0102: head(0x0102, photo)}


class Card:
    def __init__(self, files):
        self.files, self.df, self.ef = files, None, None

    def apdu(self, a):
        if len(a) < 4 or a[0] != 0:
            return b'\x6E\x00'
        ins, p1, p2, body = a[1], a[2], a[3], a[5:5 + a[4]] if len(a) > 5 else b''
        if ins == 0xA4:  # SELECT: MF by id, DF by name, EF by id under the DF
            fid = int.from_bytes(body, 'big') if len(body) == 2 else -1
            if p1 == 0 and fid == 0x3F00:
                self.df, self.ef = 'MF', None
            elif p1 == 4 and body == b'ID' and self.df:
                self.df, self.ef = 'ID', None
            elif p1 == 2 and self.df == 'ID' and fid in self.files:
                self.ef = fid
            else:
                return b'\x6A\x82'
            return b'\x90\x00'
        if ins == 0xB0:  # READ BINARY at the 15-bit offset P1P2; T=0: a wrong Le gets 6Cxx
            if self.ef is None:
                return b'\x69\x86'
            data, off = self.files[self.ef], (p1 & 0x7F) << 8 | p2
            le = (a[4] or 256) if len(a) == 5 else 256
            if off >= len(data):
                return b'\x6B\x00'
            if le > len(data) - off:
                return bytes([0x6C, len(data) - off])
            return data[off:off + le] + b'\x90\x00'
        return b'\x6D\x00'


def main():
    card = Card(load(sys.argv[1]))
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 35963
    while True:  # vpcd accepts the card once pcscd polls the reader
        try:
            s = socket.create_connection(('127.0.0.1', port))
            break
        except OSError:
            time.sleep(0.2)
    f = s.makefile('rb')
    while True:
        n = f.read(2)
        if len(n) < 2:
            return
        msg = f.read(int.from_bytes(n, 'big'))
        if len(msg) == 1:
            if msg[0] in (0, 1, 2):
                card.df = card.ef = None
            if msg[0] != 4:
                continue
            out = ATR
            print('ready', flush=True)
        else:
            out = card.apdu(msg)
        s.sendall(len(out).to_bytes(2, 'big') + out)


main()
