#!/usr/bin/env python3
"""Stand-in for a T1000 card terminal on a serial line (the register drives it with ECRT1000's ECRLib): not the device.

Frames both ways: SOH, two length bytes (big-endian; the sequence byte plus the data), the sequence number, the data
(class 0x01, function, TLV fields: two-byte tag, length < 0x80 or 0x81..0x84 and 1..4 length bytes, value), one
trailing byte (0xFF). ACK (0x06) answers every frame. A command is answered with the same function and sequence.
Card jobs make the register relay a message to the card host (cardhost.py, its text format): the terminal sends an
FN_ISO8583 frame (ISO8583HostIP 127.0.0.1, ISO8583Port, DDTD, ISO8583MsgLen, ISO8583Msg) and reads the host's reply
from the register's FN_ISO8583 frame. The terminal keeps its identity, trace counter and batches in
RUN/t1000-state.json (deleting it gives a fresh terminal), reads the card whose PAN is in RUN/t1000-card (data/cards.json,
the first card by default) and the ID card named in RUN/t1000-idcard (idcard1 by default, idcard2, or none), and relays
over TCP, or over TLS (port +2, name "pos") when RUN/t1000-link says SSL. Settlement sends the host the totals of the
sales and completions, as cardhost.py reckons them; the register gets the totals of the whole batch. Its one host is
host index 1 (a command for another host is answered 12); merchant index n is the merchant whose ID is the terminal's
merchant ID plus n. While a file RUN/t1000-silent exists it takes each command (ACK) and answers none, as a terminal
that does not answer in time.
Usage: t1000.py SERIAL-DEVICE RUN-DIR CARDHOST-PORT
"""
import hashlib, json, os, re, select, sys, time

HERE = os.path.dirname(os.path.abspath(__file__))
DEV, RUN, HOSTPORT = sys.argv[1], sys.argv[2], int(sys.argv[3])
SOH, ACK, NACK, FN_ISO8583 = 1, 6, 0x15, 8
NAMES = ("ATC Account AdditionalAmount AppName AuthCode BatchTotal BinList CardHolderName CardType DDTD Date Debug "
         "ECRRefNo EncryptedPan EntryMode ExpiryDate Fee HostIndex HostName HostRespCode ISO8583HostIP ISO8583Msg "
         "ISO8583MsgLen ISO8583Port Invoice IssuerName LottaryID MerchantID MerchantIndex MerchantName Mobile PAN "
         "PPBaudRate PPPing PPSerialBits PPSerialMode PPUndefined Password QRCode RRN RespCode TerminalID Time "
         "TraceNumber TransAmount").split()
TAG = {n: 0xDF01 + i for i, n in enumerate(NAMES)}
BCD = {"BatchTotal", "PAN", "TraceNumber", "Time", "Date", "ExpiryDate", "HostRespCode", "Password"}
CURRENCY = {"TransAmount", "AdditionalAmount", "Fee"}


def bcd(digits):
    digits += "F" * (len(digits) % 2)
    return bytes.fromhex(digits.replace("*", "F"))


def encode(fields):
    out = b""
    for name, v in fields.items():
        v = (bcd("%012d" % v) if name in CURRENCY else bcd(v) if name in BCD else
             v if isinstance(v, bytes) else str(v).encode("utf-8"))
        n = len(v)
        size = bytes([n]) if n < 128 else bytes([0x80 + (n.bit_length() + 7) // 8]) + n.to_bytes((n.bit_length() + 7) // 8, "big")
        out += TAG[name].to_bytes(2, "big") + size + v
    return out


def decode(data):
    fields, pos = {}, 0
    while pos + 3 <= len(data):
        tag, n, pos = data[pos] << 8 | data[pos + 1], data[pos + 2], pos + 3
        if n > 0x80:
            n, pos = int.from_bytes(data[pos:pos + n - 0x80], "big"), pos + n - 0x80
        v, pos = data[pos:pos + n], pos + n
        name = NAMES[tag - 0xDF01] if 0 <= tag - 0xDF01 < len(NAMES) else None
        if name in CURRENCY:
            fields[name] = int(v.hex())
        elif name in BCD:
            fields[name] = v.hex().rstrip("f")
        elif name == "HostIndex":
            fields[name] = v[0]
        elif name:
            fields[name] = v if name == "ISO8583Msg" else v.decode("utf-8", "replace")
    return fields


class Link:
    def __init__(self, fd):
        self.fd, self.buf, self.frames = fd, b"", []

    def read(self, n, timeout):
        while len(self.buf) < n:
            if not select.select([self.fd], [], [], timeout)[0]:
                raise TimeoutError
            self.buf += os.read(self.fd, 4096)
        out, self.buf = self.buf[:n], self.buf[n:]
        return out

    def event(self, timeout=None):
        """Next ACK/NACK byte, or a frame (sequence, data), which is acknowledged; other bytes are skipped."""
        b = self.read(1, timeout)[0]
        if b != SOH:
            return b
        n = int.from_bytes(self.read(2, 5), "big")
        seq, data = self.read(1, 5)[0], self.read(n - 1, 5)
        self.read(1, 5)
        os.write(self.fd, bytes([ACK]))
        return seq, data

    def frame(self, timeout=None):
        while not self.frames:
            e = self.event(timeout)
            if isinstance(e, tuple):
                self.frames.append(e)
        return self.frames.pop(0)

    def send(self, seq, function, fields):
        data = bytes([1, function]) + encode(fields)
        os.write(self.fd, bytes([SOH]) + (len(data) + 1).to_bytes(2, "big") + bytes([seq]) + data + b"\xff")
        try:
            while True:
                e = self.event(10)
                if isinstance(e, tuple):   # the register went on: its ACK may have gone in its DiscardOutBuffer
                    self.frames.append(e)
                    return True
                if e in (ACK, NACK):
                    return e == ACK
        except TimeoutError:
            print("t1000: %s no ACK" % time.strftime("%H:%M:%S"), flush=True)
            return False


def text_file(name, default):
    try:
        with open(os.path.join(RUN, name)) as f:
            return f.read().strip() or default
    except OSError:
        return default


def card():
    with open(os.path.join(HERE, "data", "cards.json")) as f:
        cards = json.load(f)
    pan = text_file("t1000-card", cards[0]["pan"])
    return next((c for c in cards if c["pan"] == pan), None)


def masked(pan):
    return pan[:6] + "*" * (len(pan) - 10) + pan[-4:]


def now():
    return {"Date": time.strftime("%y%m%d"), "Time": time.strftime("%H%M%S")}


def ident(st):
    return dict(TerminalID=st["tid"], MerchantID=st["mid"], MerchantName="DEMO SHOP", HostName="CARDHOST", **now())


def next_trace(st):
    st["trace"] = st["trace"] % 999999 + 1
    return st["trace"]


def relay(link, seq, msg):
    """Has the register send msg to the card host; the host's reply as a dict, or None when none came."""
    ssl = text_file("t1000-link", "TCP") == "SSL"
    raw = "|".join([msg["mti"]] + ["%s=%s" % kv for kv in msg.items() if kv[0] != "mti"]).encode("latin-1")
    if not link.send(seq, FN_ISO8583, {"ISO8583HostIP": "127.0.0.1", "ISO8583Port": str(HOSTPORT + 2 * ssl),
                                "DDTD": "SSL" if ssl else "TCP", "ISO8583MsgLen": str(len(raw)), "ISO8583Msg": raw}):
        return None
    try:
        reply = decode(link.frame(30)[1][2:]).get("ISO8583Msg", b"").decode("latin-1").split("|")
    except TimeoutError:
        return None
    return dict([("mti", reply[0])] + [p.partition("=")[::2] for p in reply[1:]])


def host_code(reply):
    return "91" if reply is None else reply.get("39", "96")


def entry_fields(st, e, code):
    out = dict(RespCode=code, HostRespCode=code, TraceNumber="%06d" % e["trace"], PAN=masked(e["pan"]),
               ExpiryDate=e["expiry"], CardHolderName=e["holder"], TransAmount=e["amount"], EntryMode="C",
               IssuerName={"4": "VISA", "5": "MASTERCARD"}.get(e["pan"][0], "LOCAL"), AppName="CREDIT", **ident(st))
    out.update({k: e[k] for k in ("RRN", "AuthCode", "Date", "Time", "ECRRefNo", "CardType", "Invoice", "Account") if e.get(k)})
    if e.get("cash"):
        out["AdditionalAmount"] = e["cash"]
    return out


# function: (kind, MTI, processing code); preauthorization and balance are authorizations (0100), not settled
CARD_JOBS = {1: ("sale", "0200", "000000"), 3: ("cashadv", "0200", "010000"), 4: ("refund", "0200", "200000"),
             5: ("cashback", "0200", "090000"), 7: ("balance", "0100", "310000"), 10: ("preauth", "0100", "000000"),
             11: ("completion", "0200", "000000"), 12: ("payment", "0200", "500000"), 13: ("deposit", "0200", "210000")}
PROC = {kind: proc for kind, _, proc in CARD_JOBS.values()}


def card_job(st, f, link, seq, function):
    kind, mti, proc = CARD_JOBS[function]
    c = card()
    if c is None:
        return {"RespCode": "56", **ident(st)}
    e = dict(kind=kind, pan=c["pan"], holder=c["holder"], expiry=c["expiry"], amount=f.get("TransAmount", 0),
             cash=f.get("AdditionalAmount", 0), trace=next_trace(st), voided=False, ECRRefNo=f.get("ECRRefNo"),
             CardType=f.get("CardType"), Invoice=f.get("Invoice"), Account=f.get("Account"))
    msg = {"mti": mti, "2": e["pan"], "3": proc, "4": "%012d" % e["amount"], "11": "%06d" % e["trace"],
           "14": e["expiry"], "41": st["tid"], "42": st["mid"], "49": "496"}
    if e["cash"]:
        msg["54"] = "%012d" % e["cash"]
    if e["Account"]:
        msg["102"] = e["Account"]
    if kind == "completion":
        pre = next((p for p in st["preauth"] if p["RRN"] == f.get("RRN")), None)
        if pre is None:
            return {"RespCode": "25", **ident(st)}
        msg["37"] = pre["RRN"]
    reply = relay(link, seq, msg)
    code = host_code(reply)
    e.update(now())
    if code == "00":
        e.update(RRN=reply.get("37", ""), AuthCode=reply.get("38", ""))
        if kind == "completion":
            st["preauth"].remove(pre)
        if kind == "balance":
            e["amount"] = round(float(c["balance"]) * 100)
        else:
            (st["preauth"] if kind == "preauth" else st["batch"]).append(e)
            st["last"] = e
    return entry_fields(st, e, code)


def void(st, f, link, seq):
    if f.get("Password") and int(f["Password"]) != st["password"]:
        return {"RespCode": "55", **ident(st)}
    trace = int(f.get("TraceNumber") or 0)
    e = next((e for e in st["batch"] if e["trace"] == trace and not e["voided"]), None)
    if e is None:
        return {"RespCode": "25", **ident(st)}
    proc = "02" + PROC[e["kind"]][2:]
    reply = relay(link, seq, {"mti": "0200", "2": e["pan"], "3": proc, "4": "%012d" % e["amount"],
                              "11": "%06d" % next_trace(st), "37": e["RRN"], "41": st["tid"], "42": st["mid"]})
    code = host_code(reply)
    if code == "00":
        e["voided"] = True
        st["last"] = dict(e, kind="void", trace=st["trace"], RRN=reply.get("37", ""), AuthCode=reply.get("38", ""),
                          ECRRefNo=f.get("ECRRefNo"), **now())
        return entry_fields(st, st["last"], code)
    return entry_fields(st, e, code)


def totals(rows):
    live = [e for e in rows if not e["voided"]]
    amount = sum(e["amount"] for e in live)
    return {"BatchTotal": "%04d%012d" % (len(live), amount), "TransAmount": amount}


def settlement(st, f, link, seq):
    t = totals(st["batch"])
    # the card host settles the purchases it approved (processing code 00: sales, completions), so those are sent
    h = totals([e for e in st["batch"] if PROC[e["kind"]].startswith("00")])
    count, amount = int(h["BatchTotal"][:4]), h["TransAmount"]
    reply = relay(link, seq, {"mti": "0500", "41": st["tid"], "42": st["mid"], "74": count, "88": "%012d" % amount})
    code = host_code(reply)
    if code == "00":
        # the host answers what it approved; a difference is a reconciliation error
        if (int(reply.get("74", -1)), int(reply.get("88", -1))) != (count, amount):
            code = "95"
        st["batch"], st["batchNo"] = [], st["batchNo"] + 1
    return dict(RespCode=code, **t, **ident(st))


def network(code):
    def job(st, f, link, seq):
        reply = relay(link, seq, {"mti": "0800", "11": "%06d" % next_trace(st), "41": st["tid"], "42": st["mid"], "70": code})
        rc = host_code(reply)
        if rc == "00":
            st["network"][code] = time.strftime("%Y%m%d%H%M%S")
        return dict(RespCode=rc, TraceNumber="%06d" % st["trace"], **ident(st))
    return job


def umoney(st, f, link, seq):
    c = card() if f.get("EntryMode") == "1" else None
    amount = f.get("TransAmount", 0)
    spent = sum(e["amount"] for e in st["umoney"] if c and e.get("pan") == c["pan"])
    code = "51" if c and amount + spent > round(float(c["balance"]) * 100) else "00"
    st["counter"] += 1
    e = dict(trace=next_trace(st), amount=amount, RRN=time.strftime("%y%j") + "9%06d" % st["counter"],
             AuthCode="%06d" % (st["counter"] * 7919 % 1000000), pan=c["pan"] if c else "", voided=False)
    if code == "00":
        st["umoney"].append(e)
    out = dict(RespCode=code, TraceNumber="%06d" % e["trace"], TransAmount=amount, RRN=e["RRN"], AuthCode=e["AuthCode"],
               AppName="UMONEY", **ident(st))
    if c:
        out["PAN"] = masked(c["pan"])
    return out


def umoney_settle(st, f, link, seq):
    t = totals(st["umoney"])
    st["umoney"] = []
    return dict(RespCode="00", AppName="UMONEY", **t, **ident(st))


def batch_total(st, f, link, seq):
    return dict(RespCode="00", **totals(st["batch"]), **ident(st))


def last_transaction(st, f, link, seq):
    return entry_fields(st, st["last"], "00") if st.get("last") else {"RespCode": "25", **ident(st)}


def id_card(st, f, link, seq):
    name = text_file("t1000-idcard", "idcard1")
    if name == "none":
        return {"RespCode": "56", **ident(st)}
    rec = {}
    with open(os.path.join(HERE, "data", os.path.basename(name) + ".txt"), encoding="utf-8") as fh:
        for line in fh:
            k, sep, v = line.strip().partition("=")
            if sep and not k.startswith("#"):
                rec[k] = v
    return dict(RespCode="00", CardHolderName="%s %s" % (rec["GivenName"], rec["FamilyName"]), Account=rec["RegisterNo"],
                ExpiryDate=rec["ExpiryDate"], **ident(st))


def card_acquisition(st, f, link, seq):
    c = card()
    if c is None:
        return {"RespCode": "56", **ident(st)}
    bins = re.findall(r"\d{4,}", f.get("BinList", ""))
    code = "00" if not bins or any(c["pan"].startswith(b) for b in bins) else "57"
    return dict(RespCode=code, PAN=masked(c["pan"]), CardHolderName=c["holder"], ExpiryDate=c["expiry"],
                IssuerName={"4": "VISA", "5": "MASTERCARD"}.get(c["pan"][0], "LOCAL"),
                EncryptedPan=hashlib.sha256(c["pan"].encode()).hexdigest()[:32].upper(), **ident(st))


def qr(kind):
    def job(st, f, link, seq):
        try:
            data = json.loads(f.get("QRCode", ""))
        except ValueError:
            return {"RespCode": "30", **ident(st)}
        amount = round(float(data.get("amount", 0)) * 100)
        out = dict(RespCode="00", TraceNumber="%06d" % next_trace(st), TransAmount=amount, **ident(st))
        out.update({k: f[k] for k in ("Mobile", "RRN", "ECRRefNo") if f.get(k)})
        if kind == "vat":   # the receipt's lottery number, from the receipt, the phone and the trace
            h = hashlib.sha256((f["QRCode"] + f.get("Mobile", "") + str(st["trace"])).encode()).hexdigest()
            out["LottaryID"] = "%08d" % (int(h, 16) % 10 ** 8)
        return out
    return job


HANDLERS = {2: lambda st, f, link, seq: {"PPPing": f.get("PPPing", "")}, 6: void, 9: network("001"),
            14: id_card, 15: umoney, 16: settlement, 17: umoney_settle, 18: network("101"), 19: network("161"),
            20: network("171"), 21: card_acquisition, 22: last_transaction, 33: batch_total, 37: qr("qr"), 38: qr("vat")}
for fn in CARD_JOBS:
    HANDLERS[fn] = lambda st, f, link, seq, fn=fn: card_job(st, f, link, seq, fn)


def load():
    try:
        with open(os.path.join(RUN, "t1000-state.json")) as fh:
            return json.load(fh)
    except (OSError, ValueError):   # a fresh terminal gets its own terminal id
        return dict(tid="T1%06d" % (time.time_ns() // 1000 % 10 ** 6), mid="000000001000001", trace=0, batchNo=1,
                    password=1234, counter=0, batch=[], preauth=[], umoney=[], network={}, last=None)


def main():
    link = Link(os.open(DEV, os.O_RDWR | os.O_NOCTTY))
    print("t1000 ready", flush=True)
    while True:
        seq, data = link.frame()
        if len(data) < 2 or os.path.exists(os.path.join(RUN, "t1000-silent")):
            continue
        st, f = load(), decode(data[2:])
        handler = HANDLERS.get(data[1]) if f.get("HostIndex", 1) == 1 else None
        mid = st["mid"]
        try:
            st["mid"] = "%015d" % (int(mid) + int(f.get("MerchantIndex") or 0))
            out = handler(st, f, link, seq) if handler else {"RespCode": "12"}
        except (TimeoutError, KeyError, ValueError) as e:
            print("t1000: %r" % e, file=sys.stderr, flush=True)
            out = {"RespCode": "96"}
        st["mid"] = mid
        with open(os.path.join(RUN, "t1000-state.json"), "w") as fh:
            json.dump(st, fh)
        print("t1000: %s function %d -> %s" % (time.strftime("%H:%M:%S"), data[1], out.get("RespCode")), flush=True)
        link.send(seq, data[1], out)


if __name__ == "__main__":
    main()
