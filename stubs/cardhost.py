#!/usr/bin/env python3
"""Stand-in for the card host (acquirer): not the real host, a small one for this machine.

One TCP connection per exchange: the terminal's message is read raw and one reply is written.
Messages are ISO8583-style text that the terminal stand-ins build: the MTI, then data elements
"N=value" joined by "|", e.g. 0200|2=PAN|3=000000|4=000000001234|11=000001|41=TID|42=MID.
Rules: an amount over the limit (--limit, minor units) declines with 51, a PAN on the stop list
(data/stoplist.txt) with 43; a void (processing code 02xxxx) needs an approved RRN (else 78) not
voided yet (else 94); settlement (0500) answers the totals of the purchases (processing code 00)
it approved for that terminal since the last settlement; an authorization (0100) is approved alike
but not kept for settlement. Approved messages get a new RRN (field 37) and approval code (38);
39 is the result.
Usage: cardhost.py [--tcp PORT] [--tls PORT:CERT:KEY ...] [--limit N]
"""
import os, socket, ssl, sys, threading, time

HERE = os.path.dirname(os.path.abspath(__file__))
lock = threading.Lock()
approved = {}          # RRN -> {"pan", "amount", "tid", "voided", "settled"}
counter = [0]
limit = 100000


def parse(text):
    parts = text.split("|")
    fields = {"mti": parts[0]}
    for p in parts[1:]:
        k, _, v = p.partition("=")
        fields[k] = v
    return fields


def build(fields):
    return "|".join([fields["mti"]] + ["%s=%s" % (k, v) for k, v in fields.items() if k != "mti"])


def stoplist():
    try:
        with open(os.path.join(HERE, "data", "stoplist.txt")) as f:
            return {line.strip() for line in f if line.strip()}
    except OSError:
        return set()


def handle(req):
    r = dict(req)
    r["mti"] = req["mti"][:2] + "%d%s" % (int(req["mti"][2]) + 1, req["mti"][3:])
    tid = req.get("41", "")
    with lock:
        if req["mti"] == "0500":
            rows = [v for v in approved.values() if v["tid"] == tid and not v["settled"]]
            for v in rows:
                v["settled"] = True
            sales = [v for v in rows if not v["voided"] and v["proc"].startswith("00")]
            r["74"] = str(len(sales))
            r["88"] = "%012d" % sum(v["amount"] for v in sales)
            r["39"] = "00"
            return r
        if req["mti"] not in ("0200", "0100"):
            r["39"] = "00"
            return r
        amount = int(req.get("4", "0") or 0)
        proc = req.get("3", "000000")
        code = "00"
        if proc.startswith("02"):
            orig = approved.get(req.get("37", ""))
            code = "78" if orig is None else "94" if orig["voided"] else "00"
            if code == "00":
                orig["voided"] = True
        elif req.get("2", "") in stoplist():
            code = "43"
        elif amount > limit:
            code = "51"
        if code == "00":
            counter[0] += 1
            rrn = time.strftime("%y%j") + "%07d" % counter[0]
            r["37"] = rrn
            r["38"] = "%06d" % (int(rrn) * 7919 % 1000000)
            if req["mti"] == "0200" and not proc.startswith("02"):
                approved[rrn] = {"pan": req.get("2", ""), "amount": amount, "tid": tid, "proc": proc,
                                 "voided": False, "settled": False}
        r["39"] = code
    return r


def serve_client(conn):
    try:
        conn.settimeout(30)
        data = conn.recv(4096)
        if data:
            conn.sendall(build(handle(parse(data.decode("latin-1")))).encode("latin-1"))
    except (OSError, ValueError, IndexError) as e:
        print("cardhost: %s" % e, file=sys.stderr)
    finally:
        conn.close()


def listen(port, context=None):
    srv = socket.socket()
    srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    srv.bind(("127.0.0.1", port))
    srv.listen(16)

    def client(conn):
        if context is not None:
            try:
                conn.settimeout(30)
                conn = context.wrap_socket(conn, server_side=True)
            except (OSError, ssl.SSLError) as e:
                print("cardhost tls: %s" % e, file=sys.stderr)
                conn.close()
                return
        serve_client(conn)

    def loop():
        while True:
            conn, _ = srv.accept()
            threading.Thread(target=client, args=(conn,), daemon=True).start()
    threading.Thread(target=loop, daemon=True).start()


if __name__ == "__main__":
    args = sys.argv[1:]
    while args:
        opt, val = args.pop(0), args.pop(0)
        if opt == "--tcp":
            listen(int(val))
        elif opt == "--tls":
            port, cert, key = val.split(":")
            ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
            ctx.load_cert_chain(cert, key)
            listen(int(port), ctx)
        elif opt == "--limit":
            limit = int(val)
    print("cardhost ready", flush=True)
    while True:
        time.sleep(3600)
