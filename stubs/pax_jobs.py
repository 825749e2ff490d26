"""Stand-in for the PAX terminal's other jobs (module of pax.py): refund, balance, echo, cash advance and
deposit, bill payment, PIN jobs, receipts and journal, terminal number and serial number, terminal keys.
Card jobs go through the card host as pax.py's purchase does, with their own processing codes; balances
come from the card file; keys (TMK in clear, TPK sent under the TMK) are kept with their check values.
"""
from decimal import Decimal
from pax_cid import des
from pax import (command, pack, unpack, resp1, resp2, start_card_job, finish_card_job, host_message, parse_host,
                 cards, REQ1, REQ2, RESP2, CURRENT_COMMAND)

KINDS = {"sale": 0, "void": 1, "refund": 2, "cash": 3, "deposit": 4, "payment": 5}
LITE = [("ResponseCode", "H"), ("PAN", 19), ("CardHolder", 27), ("Trace", 6), ("DateTime", 10), ("Amount", 12),
        ("Currency", 3), ("ApprovalCode", 6), ("TerminalID", 8), ("MerchantID", 15), ("RRN", 12), ("TranType", "B")]
POS_REQ = [("curr", 12), ("Amount", 12), ("vendor", 32), ("userNo", 900), ("extra", 1000), ("TraceNo", 12)]
POS_RESP2 = [(n, 2048 if n == "ExtraData" else k) for n, k in RESP2]
# card jobs: first command -> (kind, processing code); the second command is the first + 1
JOBS = {6002: ("refund", "200000"), 6022: ("balance", "310000"), 6042: ("cash", "010000"),
        6044: ("deposit", "210000"), 6032: ("pin-offline", "960000"), 6038: ("pin-change", "970000"),
        6046: ("pin-set", "980000")}


def req1(payload):
    """PAXRequest1 with the extra cut to ExtraSize and the currency the API packs into RRN[0..1] (digit, BCD pair)."""
    r, raw = unpack(REQ1, payload), unpack(REQ1, payload, text=False)
    r["ExtraData"] = raw["ExtraData"][:r["ExtraSize"]].decode("latin-1")
    r["cur"] = "%d%02x" % (raw["RRN"][0], raw["RRN"][1])
    return r


def redo(out, layout=RESP2, **changes):
    return pack(layout, dict(unpack(RESP2, out), **changes))


@command(*JOBS)
def card_job(state, payload):
    kind, proc = JOBS[CURRENT_COMMAND[0]]
    r = req1(payload)
    cur = r["cur"] if kind in ("balance", "cash", "deposit") else "496"
    out = start_card_job(state, kind, proc, r, 0 if kind.startswith(("pin", "balance")) else None, **{"49": cur})
    if state["pending"] and state["pending"]["kind"] == kind:
        state["pending"]["cur"] = cur
    return out


@command(6003, 6023, 6043, 6045, 6033, 6039)
def card_job_result(state, payload):
    job = state["pending"] or {}
    kind = job.get("kind", "")
    out, entry, _ = finish_card_job(state, payload, record=kind in KINDS)
    changes = {"Currency": job.get("cur", "496")}
    if entry and kind == "balance":
        card = next(c for c in cards() if c["pan"] == entry["pan"])
        changes["Amount"] = "%012d" % int(Decimal(card["balance"]) * 100)
    if entry and kind.startswith("pin"):
        state.setdefault("pins", {})[entry["pan"]] = {"job": kind, "rrn": entry["rrn"], "time": entry["time"]}
    return redo(out, **changes)


@command(7100)
def pos_payment(state, payload):
    r = unpack(POS_REQ, payload)
    raw = unpack(POS_REQ, payload, text=False)
    cur = "%d%02x" % (raw["curr"][0], raw["curr"][1])
    out = start_card_job(state, "payment", "500000", {"Amount": r["Amount"], "ExtraData": r["extra"]},
                         **{"49": cur, "62": r["vendor"], "63": r["userNo"]})
    return out.ljust(2170, b"\0")


@command(7101)
def pos_payment_result(state, payload):
    out, _, _ = finish_card_job(state, payload)
    return redo(out, POS_RESP2)


@command(6024, 7200)
def echo(state, payload):
    if CURRENT_COMMAND[0] == 7200 and "TPK" not in state["keys"]:
        return resp1(state, 1012, "No working key")
    state["pending"] = {"kind": "echo"}
    return resp1(state, 0, "", host_message(state, "0800", "990000", None, 0, **{"70": "301"}))


@command(6025, 7201)
def echo_result(state, payload):
    req = unpack(REQ2, payload, text=False)
    code = parse_host(req["Data"][:req["DataSize"]]).get("39", "96")
    state["pending"] = None
    kcv = ";".join("%s=%s" % (k, v["kcv"]) for k, v in sorted(state["keys"].items()))
    extra = kcv if CURRENT_COMMAND[0] == 7201 else ""
    return resp2(state, int(code), "" if code == "00" else "Echo refused", Trace="%06d" % state["trace"],
                 ExtraData=extra, ExtraSize=len(extra))


def receipt(state, e):
    return resp2(state, 0, "", PAN=e["pan"], CardHolder=e["holder"], Trace=e["trace"], DateTime=str(e["time"]),
                 Amount="%012d" % e["amount"], Currency=e.get("cur", "496"), ApprovalCode=e["auth"], RRN=e["rrn"],
                 ExpireDate=e["expiry"], ExtraData=e["extra"], ExtraSize=len(e["extra"]))


@command(6040)
def print_receipt(state, payload):
    rrn = unpack(REQ1, payload)["RRN"].lstrip("0")
    found = [e for e in state["batch"] if e["rrn"].lstrip("0") == rrn]
    if not found:
        return resp2(state, 1006, "Transaction not found")
    return receipt(state, found[0])


@command(6026)
def last_receipt(state, payload):
    return receipt(state, state["batch"][-1]) if state["batch"] else resp2(state, 1008, "No transaction")


@command(6028)
def clear_batch(state, payload):
    state["batch"] = []
    return resp2(state, 0, "")


@command(6034)
def tran_log(state, payload):
    if not state["batch"]:
        return pack(LITE, {"ResponseCode": 1008}, 124)
    return b"".join(pack(LITE, {"PAN": e["pan"], "CardHolder": e["holder"], "Trace": e["trace"],
                                "DateTime": str(e["time"]), "Amount": "%012d" % e["amount"],
                                "Currency": e.get("cur", "496"), "ApprovalCode": e["auth"], "TerminalID": state["tid"],
                                "MerchantID": state["mid"], "RRN": e["rrn"], "TranType": KINDS[e["kind"]]}, 124)
                    for e in state["batch"])


@command(7010, 7020)
def identity(state, payload):
    return resp2(state, 0, "", VatID=state["serial"])


@command(7102)
def set_terminal_no(state, payload):
    """The terminal number is the first 8 characters of the Amount field; it changes only with an empty batch."""
    if state["batch"]:
        return resp1(state, 1013, "Settle the batch first")
    state["tid"] = unpack(REQ1, payload)["Amount"][:8]
    return resp1(state, 0, "", state["tid"])


@command(7202, 7204)
def load_key(state, payload):
    """7202: TMK in clear (hex, 16 or 24 bytes); 7204: TPK encrypted under the TMK. Answers the key check value."""
    r = req1(payload)
    try:
        key = bytes.fromhex(r["ExtraData"])
        if len(key) not in (16, 24):
            raise ValueError
    except ValueError:
        return resp1(state, 1011, "Invalid key")
    name = "TMK" if CURRENT_COMMAND[0] == 7202 else "TPK"
    if name == "TPK":
        if "TMK" not in state["keys"]:
            return resp1(state, 1012, "No master key")
        key = des(bytes.fromhex(state["keys"]["TMK"]["key"]), key, True)
    kcv = des(key, bytes(8))[:3].hex().upper()
    state["keys"][name] = {"key": key.hex(), "kcv": kcv}
    return resp1(state, 0, "", kcv)


@command(4000)
def delete_keys(state, payload):
    """The one key store of the terminal: API keys and the PED keys of pax_cid.py go together."""
    n, state["keys"], state["ped"] = len(state["keys"]) + len(state.get("ped", {})), {}, {}
    return resp1(state, 0, "", "%d keys deleted" % n)
