"""Stand-in for the ID card, magnetic stripe, PIN pad and PED of a PAX SP30/SP300 (as TORRIDOR.Cid's
PaxReaderSP30/SP300 drive them), added to the PAX terminal stand-in pax.py; not the real device.

1000 status: sw1 0 = an ID card is inserted, 1 = none. 1001 text: per record of the ID card file
{tag, 0, length, UTF-8 value}, ended by a 0 tag. 1002 photo. The ID card is data/<name>.txt, named
by RUN/pax-idcard (no file: idcard1; "none": no card). 2000: tracks 1, 2, 3 of the card in the
reader (pax.py's card), each NUL-padded to 100 bytes; 1 and 2 are made from its PAN, holder and
expiry. 3000: the PIN the card's holder keys in ("pin" in cards.json). PED: keys by index in the
state (first from data/ped_keys.json); 4000 clears them; 4001 {checkmode, srctype, srcidx, dsttype,
dstidx, int32 length, key} stores a key, clear when srcidx is 0, else 3DES-encrypted under key
srcidx; 4002 {srcidx, dstidx, xor} stores key srcidx XOR xor; 4003 {type, idx, checkmode} answers
3DES(key, 8 zero bytes), the first 4 bytes when checkmode is not 0; 5000 {idx, checkmode, PAN
digits [, SP300: PIN length]}: the holder keys the PIN when traceno is 1 (first time); traceno 2
reuses the PIN keyed last; the answer is the ISO 9564 format 0 PIN block, 3DES-encrypted under key idx.
Errno: 1 no card (or no PIN), 2 no such key, 3 bad key data, 4 no PIN keyed yet.
"""
import json, os
from cryptography.hazmat.decrepit.ciphers.algorithms import TripleDES
from cryptography.hazmat.primitives.ciphers import Cipher, modes
from pax import command, current_card, CURRENT_COMMAND, CURRENT_TRACENO, RUN, HERE

KEYED = [None]  # the PIN the PED holds from the last entry


def idcard():
    try:
        with open(os.path.join(RUN, "pax-idcard")) as f:
            name = f.read().strip()
    except OSError:
        name = "idcard1"
    return None if name == "none" else os.path.join(HERE, "data", os.path.basename(name) + ".txt")


@command(1000)
def id_status(state, payload):
    return 0, b"", 0 if idcard() else 1


@command(1001, 1002)
def id_read(state, payload):
    path = idcard()
    if path is None:
        return 1, b""
    recs, photo, tag = b"", b"", 0
    for line in open(path, encoding="utf-8").read().splitlines():
        key, eq, value = line.partition("=")
        if key == "Photo":
            photo = open(os.path.join(os.path.dirname(path), value), "rb").read()
        elif eq and not line.startswith("#"):
            value, tag = value.encode(), tag + 1
            recs += bytes([tag, 0, len(value)]) + value
    return 0, photo if CURRENT_COMMAND[0] == 1002 else recs + b"\0"


@command(2000)
def tracks(state, payload):
    c = current_card()
    if c is None:
        return 1, b""
    sd = c["expiry"] + c.get("service", "201")
    name = "/".join(reversed(c["holder"].split(" ", 1)))
    t = ["%B" + c["pan"] + "^" + name + "^" + sd + "?", ";" + c["pan"] + "=" + sd + "?",
         ";" + c["track3"] + "?" if "track3" in c else ""]
    return 0, b"".join(x.encode().ljust(100, b"\0") for x in t)


@command(3000)
def read_pin(state, payload):
    c = current_card()
    if c is None or "pin" not in c:
        return 1, b""
    KEYED[0] = c["pin"]
    return 0, c["pin"].encode()


def ped(state):
    if "ped" not in state:
        with open(os.path.join(HERE, "data", "ped_keys.json")) as f:
            state["ped"] = {k: v for k, v in json.load(f).items() if not k.startswith("_")}
    return state["ped"]


def des(key, data, decrypt=False):
    """3DES ECB; a two-key (16-byte) key is used as K1 K2 K1."""
    key = key + key[:8] if len(key) == 16 else key
    c = Cipher(TripleDES(key), modes.ECB())
    c = c.decryptor() if decrypt else c.encryptor()
    return c.update(data) + c.finalize()


def key_at(state, index, kind=None):
    k = ped(state).get(str(index))
    return bytes.fromhex(k["key"]) if k and kind in (None, k["type"]) else None


def put_key(state, index, kind, key):
    if len(key) not in (8, 16, 24):
        return 3, b""
    ped(state)[str(index)] = {"type": kind, "key": key.hex().upper()}
    return 0, b""


# 4000 (clear all keys) is pax_jobs.delete_keys


@command(4001)
def key_set(state, payload):
    _, stype, sidx, dtype, didx = payload[:5]
    key = payload[9:9 + int.from_bytes(payload[5:9], "little")]
    if sidx:
        kek = key_at(state, sidx, stype)
        if kek is None:
            return 2, b""
        if len(key) % 8:
            return 3, b""
        key = des(kek, key, True)
    return put_key(state, didx, dtype, key)


@command(4002)
def key_var_set(state, payload):
    src = ped(state).get(str(payload[0]))
    if src is None:
        return 2, b""
    key, xor = bytes.fromhex(src["key"]), payload[2:]
    if len(xor) != len(key):
        return 3, b""
    return put_key(state, payload[1], src["type"], bytes(a ^ b for a, b in zip(key, xor)))


@command(4003)
def kcv(state, payload):
    key = key_at(state, payload[1], payload[0])
    if key is None:
        return 2, b""
    return 0, des(key, bytes(8))[:4 if payload[2] else 8]


@command(5000)
def pin_block(state, payload):
    key = key_at(state, payload[0])
    if key is None:
        return 2, b""
    pan = payload[2:].decode("latin-1")
    if pan and not pan[-1].isdigit():
        pan = pan[:-1]  # SP300 sends the PIN length last
    if CURRENT_TRACENO[0] == 1:
        err, _ = read_pin(state, b"")
        if err:
            return err, b""
    pin = KEYED[0]
    if pin is None:
        return 4, b""
    block = bytes.fromhex(("0%X" % len(pin) + pin).ljust(16, "F"))
    panf = bytes.fromhex(pan[-13:-1].rjust(16, "0"))
    return 0, des(key, bytes(a ^ b for a, b in zip(block, panf)))
