#!/usr/bin/env python3
"""Stand-in for a PAX SP300/SP30 card terminal on a serial line: not the real device.

Wire format (as PaxReaderSP300/SP30 speak it): request = 8-byte little-endian header {int16 size,
int16 type, int16 command, int16 traceno} + payload; reply = 14-byte header {int16 size, int16 type,
int16 command, int16 traceno, int32 errno, byte sw1, byte sw2} + payload. Inside the payload sit the
Pack=1 structs of EVTEVEX (layouts below). The terminal does its own work: it reads the presented
card from the card file (data/cards.json; the PAN in RUN/pax-card picks one, "none" means no card),
builds the message for the card host (see cardhost.py), turns the host's reply into the result,
and keeps its batch, trace counter and identity in RUN/pax-state.json. While RUN/pax-logon exists the
terminal is not logged on: a sale, cash advance or deposit first hands over a logon (0800, request type
6006) for the host, and a logon the host approves removes the file; cancel pressed meanwhile (RUN/pax-cancel)
ends the job with 1002.
Commands are registered with @command(N); modules named pax_*.py beside this file add more.
Usage: pax.py SERIAL-DEVICE RUN-DIR
"""
import glob, hashlib, importlib, json, os, struct, sys, termios, time, tty

HERE = os.path.dirname(os.path.abspath(__file__))
RUN = sys.argv[2] if len(sys.argv) > 2 else os.path.join(HERE, "run")
HANDLERS = {}
CURRENT_COMMAND = [0]
CURRENT_TRACENO = [0]  # the request header's traceno

REQ1 = [("Amount", 12), ("RRN", 12), ("ApprovalCode", 6), ("TraceNo", 12), ("ExtraSize", "H"), ("ExtraData", 64)]
REQ2 = [("MsgType", "H"), ("DataSize", "H"), ("Data", 512)]
RESP1 = [("ResponseCode", "H"), ("ErrorMessage", 60), ("RequestType", "H"), ("MerchantCode", 16), ("TerminalCode", 8),
         ("OrginatorNo", 16), ("AppID", 16), ("DataSize", "H"), ("Data", 512)]
RESP2_HEAD = [("ResponseCode", "H"), ("ErrorMessage", 60), ("PAN", 19), ("CardHolder", 27), ("Trace", 6), ("DateTime", 10),
              ("Amount", 12), ("Currency", 3), ("ApprovalCode", 6), ("TerminalID", 8), ("MerchantID", 15), ("RRN", 12)]
RESP2 = RESP2_HEAD + [("RequestType", "H"), ("ExpireDate", 4), ("BatchNo", 6), ("ReqRefNo", 12), ("ExtraSize", "H"),
                      ("ExtraData", 1024), ("MobileNo", 8), ("VatID", 16)]
SETTLE = [("ResponseCode", "H"), ("PAN", 19), ("Amount", 12), ("RRN", 12), ("TranType", "B")]
ERRORS = {"51": "Insufficient funds", "43": "Stolen card, pick up", "78": "Original request not found",
          "94": "Duplicate transmission", "13": "Invalid amount"}


def pack(layout, values, record=0):
    out = b""
    for name, kind in layout:
        v = values.get(name, 0 if isinstance(kind, str) else b"")
        if isinstance(kind, str):
            out += struct.pack("<" + kind, int(v))
        else:
            v = v.encode("latin-1") if isinstance(v, str) else bytes(v)
            out += v[:kind].ljust(kind, b"\0")
    return out.ljust(record, b"\0")


def unpack(layout, data, text=True):
    values, pos = {}, 0
    for name, kind in layout:
        if isinstance(kind, str):
            size = struct.calcsize("<" + kind)
            values[name] = struct.unpack_from("<" + kind, data.ljust(pos + size, b"\0"), pos)[0]
        else:
            size = kind
            raw = data[pos:pos + size]
            values[name] = raw.split(b"\0")[0].decode("latin-1") if text else raw
        pos += size
    return values


def command(*codes):
    def register(fn):
        for c in codes:
            HANDLERS[c] = fn
        return fn
    return register


def load_state():
    try:
        with open(os.path.join(RUN, "pax-state.json")) as f:
            return json.load(f)
    except (OSError, ValueError):
        return {"tid": "TEST0001", "mid": "000000000000001", "serial": "SN300001", "trace": 0, "batch": [],
                "batchNo": 1, "pending": None, "keys": {}, "storage": {}}


def save_state(state):
    tmp = os.path.join(RUN, "pax-state.json.tmp")
    with open(tmp, "w") as f:
        json.dump(state, f, indent=1)
    os.replace(tmp, os.path.join(RUN, "pax-state.json"))


def cards():
    with open(os.path.join(HERE, "data", "cards.json")) as f:
        return json.load(f)


def current_card():
    """The card in the reader: RUN/pax-card names its PAN; no file means the first card."""
    try:
        with open(os.path.join(RUN, "pax-card")) as f:
            pan = f.read().strip()
    except OSError:
        return cards()[0]
    return next((c for c in cards() if c["pan"] == pan), None)


def next_trace(state):
    state["trace"] = state["trace"] % 999999 + 1
    return "%06d" % state["trace"]


def host_message(state, mti, proc, card, amount, **extra):
    fields = {"mti": mti, "2": card["pan"] if card else "", "3": proc, "4": "%012d" % amount, "11": next_trace(state),
              "14": card["expiry"] if card else "", "41": state["tid"], "42": state["mid"], "49": "496"}
    fields.update(extra)
    return "|".join([mti] + ["%s=%s" % (k, v) for k, v in fields.items() if k != "mti"])


def parse_host(data):
    parts = data.decode("latin-1").split("|")
    return dict(p.partition("=")[::2] for p in parts[1:])


def resp1(state, code=0, message="", data=b"", request_type=0):
    data = data.encode("latin-1") if isinstance(data, str) else data
    return pack(RESP1, {"ResponseCode": code, "ErrorMessage": message, "RequestType": request_type,
                        "MerchantCode": state["mid"], "TerminalCode": state["tid"], "DataSize": len(data), "Data": data})


def resp2(state, code=0, message="", **values):
    values.setdefault("TerminalID", state["tid"])
    values.setdefault("MerchantID", state["mid"])
    values.setdefault("DateTime", str(int(time.time())))
    values.setdefault("BatchNo", "%06d" % state["batchNo"])
    return pack(RESP2, dict(values, ResponseCode=code, ErrorMessage=message))


def cancel_pressed():
    """Cancel pressed on the terminal (a file RUN/pax-cancel), taken by the check that sees it."""
    try:
        os.remove(os.path.join(RUN, "pax-cancel"))
        return True
    except FileNotFoundError:
        return False


def no_card(state):
    return resp1(state, 1004, "No card in the reader")


def start_card_job(state, kind, proc, req, amount=None, card=None, **extra):
    """First step of a card job: read the card, keep the job pending, hand the host message back."""
    if CURRENT_COMMAND[0] in (6000, 6042, 6044) and os.path.exists(os.path.join(RUN, "pax-logon")):
        state["pending"] = {"kind": "logon"}
        return resp1(state, 0, "", host_message(state, "0800", "", None, 0, **{"70": "001"}), 6006)
    card = card or current_card()
    if card is None:
        return no_card(state)
    if amount is None:
        amount = int(req.get("Amount") or 0)
    msg = host_message(state, "0200", proc, card, amount, **extra)
    state["pending"] = {"kind": kind, "pan": card["pan"], "holder": card["holder"], "expiry": card["expiry"],
                        "amount": amount, "trace": "%06d" % state["trace"], "extra": req.get("ExtraData", "")}
    return resp1(state, 0, "", msg, 0)


def finish_card_job(state, payload, record=True):
    """Second step: the host's reply decides; an approved job goes into the batch."""
    req = unpack(REQ2, payload, text=False)
    reply = parse_host(req["Data"][:req["DataSize"]])
    job, state["pending"] = state["pending"], None
    if job is None:
        return resp2(state, 1010, "No operation in progress"), None, reply
    if job["kind"] == "logon":
        if cancel_pressed():
            return resp2(state, 1002, "Canceled by user"), None, reply
        if reply.get("39") != "00":
            return resp2(state, int(reply.get("39", "96")), "Logon refused"), None, reply
        os.remove(os.path.join(RUN, "pax-logon"))
        return resp2(state), None, reply
    code = reply.get("39", "96")
    values = {"PAN": job["pan"], "CardHolder": job["holder"], "Trace": job["trace"], "Amount": "%012d" % job["amount"],
              "Currency": "496", "ExpireDate": job["expiry"], "ExtraData": job["extra"], "ExtraSize": len(job["extra"])}
    if code != "00":
        return resp2(state, int(code), ERRORS.get(code, "Declined by host"), **values), None, reply
    values.update(RRN=reply.get("37", ""), ApprovalCode=reply.get("38", ""))
    entry = dict(job, rrn=values["RRN"], auth=values["ApprovalCode"], time=int(time.time()), voided=False)
    if record:
        state["batch"].append(entry)
    return resp2(state, 0, "", **values), entry, reply


@command(0)
def reset(state, payload):
    state["pending"] = None
    return resp1(state)


@command(6000)
def purchase(state, payload):
    return start_card_job(state, "sale", "000000", unpack(REQ1, payload))


@command(6001, 6005)
def card_job_result(state, payload):
    out, entry, _ = finish_card_job(state, payload)
    if entry and entry["kind"] == "void":
        for e in state["batch"]:
            if e["rrn"] == entry["orig"]:
                e["voided"] = True
        entry["rrn"] = entry["orig"]
    return out


@command(6004)
def void(state, payload):
    rrn = unpack(REQ1, payload)["RRN"]
    sale = next((e for e in state["batch"] if e["rrn"] == rrn and e["kind"] != "void"), None)
    if sale is None:
        return resp1(state, 1006, "Transaction not found")
    if sale["voided"]:
        return resp1(state, 1005, "Transaction already voided")
    card = next((c for c in cards() if c["pan"] == sale["pan"]), None) or {"pan": sale["pan"], "holder": sale["holder"], "expiry": sale["expiry"]}
    out = start_card_job(state, "void", "020000", {}, sale["amount"], card, **{"37": rrn})
    state["pending"]["orig"] = rrn
    return out


@command(6070)
def settle_log(state, payload):
    rows = [e for e in state["batch"] if e["kind"] in ("sale", "void")]
    if not rows:
        return pack(SETTLE, {"ResponseCode": 1008}, 48)
    return b"".join(pack(SETTLE, {"PAN": e["pan"], "Amount": "%012d" % e["amount"], "RRN": e["rrn"],
                                  "TranType": 1 if e["kind"] == "void" else 0}, 48) for e in rows)


@command(6020)
def settlement(state, payload):
    sales = [e for e in state["batch"] if e["kind"] == "sale" and not e["voided"]]
    msg = host_message(state, "0500", "920000", None, sum(e["amount"] for e in sales), **{"74": str(len(sales))})
    state["pending"] = {"kind": "settle"}
    return resp1(state, 0, "", msg)


@command(6021)
def settlement_result(state, payload):
    req = unpack(REQ2, payload, text=False)
    reply = parse_host(req["Data"][:req["DataSize"]])
    state["pending"] = None
    if reply.get("39") != "00":
        return resp2(state, int(reply.get("39", "96")), "Settlement refused")
    state["batch"] = []
    state["batchNo"] += 1
    return resp2(state, 0, "", Amount=reply.get("88", ""), Trace=next_trace(state))


def store_file(state, name, data):
    """The terminal's file storage: RUN/storage/NAME, listed in the state with size and SHA-256."""
    os.makedirs(os.path.join(RUN, "storage"), exist_ok=True)
    with open(os.path.join(RUN, "storage", name), "wb") as f:
        f.write(data)
    state["storage"][name] = {"size": len(data), "sha256": hashlib.sha256(data).hexdigest()}


@command(6052, 6056)
def upload_file(state, payload, digest_size=32):
    """6052: name (16, NUL-padded) + SHA-256 of the data + data; 6056: name + data."""
    name = payload[:16].split(b"\0")[0].decode("latin-1")
    if len(payload) < 16 or not name:
        return resp2(state, 1009, "No file name")
    body = payload[16:]
    if CURRENT_COMMAND[0] == 6052:
        digest, body = body[:digest_size], body[digest_size:]
        if hashlib.sha256(body).digest() != digest:
            return resp2(state, 1009, "File digest does not match")
    store_file(state, name, body)
    return resp2(state, 0, "")


def dispatch(state, cmd, payload):
    """Returns (errno, reply payload) or (errno, reply payload, sw1)."""
    CURRENT_COMMAND[0] = cmd
    handler = HANDLERS.get(cmd)
    if handler is None:
        return 0, resp1(state, 1010, "Operation not found")
    out = handler(state, payload)
    if isinstance(out, tuple):
        return out
    return 0, out


def serve(device):
    fd = os.open(device, os.O_RDWR | os.O_NOCTTY)
    tty.setraw(fd)
    buf = b""
    while True:
        chunk = os.read(fd, 4096)
        if not chunk:
            time.sleep(0.05)
            continue
        buf += chunk
        while len(buf) >= 8:
            size, _, cmd, traceno = struct.unpack_from("<hhhh", buf)
            if len(buf) < 8 + size:
                break
            payload, buf = buf[8:8 + size], buf[8 + size:]
            state, CURRENT_TRACENO[0] = load_state(), traceno
            try:
                errno, out, *sw1 = dispatch(state, cmd & 0xFFFF, payload)  # a handler may add sw1
            except Exception as e:  # a fault of the stand-in answers as a terminal error
                print("pax: command %d failed: %r" % (cmd, e), file=sys.stderr, flush=True)
                errno, out, sw1 = 1, b"", []
            save_state(state)
            os.write(fd, struct.pack("<hhhhiBB", len(out), 0, cmd, traceno, errno, (sw1 or [0x90])[0], 0) + out)


if __name__ == "__main__":
    sys.modules["pax"] = sys.modules[__name__]
    sys.path.insert(0, HERE)
    for path in sorted(glob.glob(os.path.join(HERE, "pax_*.py"))):
        importlib.import_module(os.path.basename(path)[:-3])
    os.makedirs(RUN, exist_ok=True)
    print("pax ready", flush=True)
    serve(sys.argv[1])
