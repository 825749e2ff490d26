"""QR commands of the PAX terminal stand-in (stubs/pax.py loads this module): not the real device.
7000 shows a QR screen: payload TimeOut (1 byte, seconds), Amount (12 digits, minor units), Currency (3),
then the QR picture (PNG); the screen is kept in state["qr"] until it is paid, cancelled or times out.
7001 is the register's check while the screen shows: Code (1 byte: 0 paid with Data "mobileNo;VatID",
1 error with Data a message, 2 link check, 3 not paid yet) + Data (at most 10 bytes). The reply's first
byte is "1" when the person pressed cancel (a file RUN/pax-cancel, taken by the next check) or the
screen timed out, else "0". state["screen"] is the last text the terminal showed."""
import struct, time
from pax import command, cancel_pressed


@command(7000)
def show_qr(state, payload):
    png = payload[16:]
    if len(payload) < 16 or png[:8] != b"\x89PNG\r\n\x1a\n":
        return 1, b""
    w, h = struct.unpack(">II", png[16:24])
    amount = int(payload[1:13].decode("latin-1"))
    state["qr"] = {"amount": amount, "currency": payload[13:16].decode("latin-1"), "size": [w, h],
                   "until": time.time() + payload[0]}
    state["screen"] = "QR %d.%02d" % divmod(amount, 100)
    return b"0"


@command(7001)
def check_qr(state, payload):
    code, data, qr = payload[:1].decode("latin-1"), payload[1:].decode("latin-1"), state.get("qr")
    if qr and (cancel_pressed() or time.time() > qr["until"]):
        state["qr"], state["screen"] = None, "CANCELLED"
        return b"1"
    if code == "0":
        state["qr"], state["screen"] = None, "PAID " + data
    elif code == "1":
        state["screen"] = "ERROR " + data
    return b"0"
