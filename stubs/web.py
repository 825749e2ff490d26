#!/usr/bin/env python3
"""Stand-in for the OTS web service that 003 TORRIDOR.OTSApi (CApi) calls, on http://127.0.0.1:PORT/.
Start: python3 stubs/web.py PORT. Its RSA key is data/ots_key.pem, the public half for CApi.gPbKA data/ots_key.xml.
It opens each SD/EK/SG envelope with that key, checks SG, and answers from data/ots_data.json (customers, payees,
terminals, accounts) and what calls did since it started (sessions, sales, QR invoices, VAT receipts).
ROUTES maps a path, less a trailing number (the TT), to fn(number, body, headers):
  api/mapi/TT{n} (PV 02): 1500 time, 1608 sale (srcMsisdn+tan pays payeeId), 1677 refund of refNo, 1970 VAT receipt,
    3051 QR invoice, 3064 pay invoice qrCode by srcMsisdn+tan, 3065 its state, 3066 cancel, 3067 refund a paid one,
    3068 invoices of payeeId[/posNo], 6170 balance, 6171 sales of srcMsisdn+tan; TT200 is MMM, as below.
  api/mmm/POSTTran (PV 01), api/mapi/TT200: MMM by TC: 1500 check, 1000 login MI/TN/PIN, 1608 sale, 1677 refund.
  api/bumm/TT{n} (PV 03): 1000 login (MM, BUMM), 1100 account lookup, 1219 params, 1300 transfer.
  api/win32/Win32Execute: txnCode 100 lists the session's sales, retParams [balance].
  pay: {qr_code, mobileNo, VatID} pays a QR invoice as the payer's phone would.
It also stands in for the NES profile service and the card VAT service, from data/nes_profiles.json:
  nesWeb/NesFront: headers Cookie NESSESSION (the file's session), op; op 16003000 (with company, role) and body
    [merchantNo, terminalNo] answers that terminal's profile ({web}, {cardhost}, {otskey} filled in with this
    server's URL, CARDHOST_PORT or 7700, data/ots_key.xml; *File texts in base64, pic* as PNG pictures), else 404;
    op 16002079 [posType] the terminal application {name, fileValue} ({} for an unknown type); op 16002081 the font.
  payment_service.php: {username, password, rrn, mobileno, VatID, qrdata, ...} registers a card VAT receipt
    once per rrn for a VAT user of the file: {rrn, code (0, 401 user, 400 request, 409 again), msg, issendmail, email}."""
import base64, hashlib, itertools, json, os, re, secrets, struct, sys, threading, time, zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from cryptography.hazmat.primitives import padding as sympad, serialization
from cryptography.hazmat.primitives.asymmetric import padding
from cryptography.hazmat.primitives.ciphers import Cipher, algorithms, modes

DATA = os.path.join(os.path.dirname(os.path.abspath(__file__)), 'data')
KEY = serialization.load_pem_private_key(open(DATA + '/ots_key.pem', 'rb').read(), None)
IV = bytes.fromhex('A1E2D5FEDA520A8F8A19AABB0AD055AC')
S = json.load(open(DATA + '/ots_data.json'))
CUST, PAYEE, TERM, ACC = S['customers'], S['payees'], S['terminals'], S['accounts']
NES = json.load(open(DATA + '/nes_profiles.json'))
SALES, INV, VAT, SESS, LOGGED, CARDVAT = {}, {}, {}, {}, {}, {}  # refNo, qr_code, refNo, token -> msisdn, TN -> time
NO, LOCK = itertools.count(100001), threading.Lock()
CODES = {'env': ('9001', 'envelope does not open'), 'tt': ('9002', 'unknown transaction'), 'arg': ('9003', 'bad request'),
         'cust': ('1001', 'unknown customer'), 'pin': ('1002', 'wrong PIN or TAN'), 'funds': ('1003', 'insufficient funds'),
         'sale': ('1004', 'unknown sale'), 'dup': ('1005', 'already registered'), 'sess': ('1006', 'no session'),
         'acnt': ('1007', 'unknown account'), 'payee': ('1008', 'unknown payee or terminal'), 'paid': ('1009', 'invoice paid'),
         'unpaid': ('41601026', 'invoice not paid'), 'closed': ('41601029', 'invoice closed'), 'qr': ('10011', 'unknown invoice')}


class Err(Exception):
    pass


def now():
    return time.strftime('%Y.%m.%d %H:%M:%S')


def amt(s):
    try:
        return round(float(str(s)), 2)
    except ValueError:
        raise Err('arg')


def cust(r, key='srcMsisdn'):  # by msisdn, custId or loginName
    x = r.get(key) or r.get('loginName')
    for m, c in CUST.items():
        if x in (m, c['custId'], c['loginName']):
            return m, c
    raise Err('cust')


def tan(r):
    m, c = cust(r)
    if r.get('tan') != c['tan']:
        raise Err('pin')
    return m, c


def payee(r):
    if r.get('payeeId') not in PAYEE:
        raise Err('payee')
    return PAYEE[r['payeeId']]


def move(src, dst, a, **kw):
    if a <= 0 or ACC[src]['bal'] < a:
        raise Err('funds' if a > 0 else 'arg')
    ACC[src]['bal'] -= a
    ACC[dst]['bal'] += a
    ref = str(next(NO))
    SALES[ref] = dict(kw, src=src, dst=dst, amt=a, ref=ref, date=now())
    return SALES[ref]


def back(s):  # refund of a sale
    if not s or s.get('refunded') or 'of' in s:
        raise Err('sale')
    b = move(s['dst'], s['src'], s['amt'], of=s['ref'], msisdn=s.get('msisdn'))
    s['refunded'] = b['ref']
    return b


def sale(s):
    return {'refNo': s['ref'], 'tranDate': s['date'], 'tranAmount': '%.2f' % s['amt'], 'srcMsisdn': s.get('msisdn')}


def png(text, size):  # a made-up square picture drawn from the code's hash
    n, h = max(21, min(int(size or 150), 400)), hashlib.sha512(text.encode()).digest()
    bit = lambda x, y: h[(y * 21 + x) // 8] >> (y * 21 + x) % 8 & 1
    raw = b''.join(b'\0' + bytes(255 * (1 - bit(x * 21 // n, y * 21 // n)) for x in range(n)) for y in range(n))
    ch = lambda t, d: struct.pack('>I', len(d)) + t + d + struct.pack('>I', zlib.crc32(t + d))
    return b'\x89PNG\r\n\x1a\n' + ch(b'IHDR', struct.pack('>IIBBBBB', n, n, 8, 0, 0, 0, 0)) + ch(b'IDAT', zlib.compress(raw)) + ch(b'IEND', b'')


def inv(code):
    i = INV.get(code)
    if not i:
        raise Err('qr')
    if i['state'] == 'unpaid' and i['until'] and time.time() > i['until']:
        i['state'] = 'closed'
    return i


def unpaid(i):
    if i['state'] != 'unpaid':
        raise Err('paid' if i['state'] == 'paid' else 'closed')
    return i


def pay(i, m, vat):
    unpaid(i)
    s = move(CUST[m]['acnt'], PAYEE[i['payee']]['acnt'], i['amt'], msisdn=m, payee=i['payee'], pos=i['pos'])
    i.update(state='paid', ref=s['ref'], mobileNo=m, VatID=vat or '')
    return paid(i)


def paid(i):
    if i['state'] != 'paid':
        raise Err('unpaid' if i['state'] == 'unpaid' else 'closed')
    return dict(sale(SALES[i['ref']]), mobileNo=i['mobileNo'], VatID=i['VatID'])


def invoice(r):
    p, code, lim = payee(r), secrets.token_hex(8).upper(), int(r.get('qrPaidLimit') or 0)
    INV[code] = dict(payee=r['payeeId'], pos=r.get('posNo'), amt=amt(r.get('tranAmount')), state='unpaid',
                     until=lim and time.time() + lim * 60)
    img = base64.b64encode(png(code, r.get('qrSize'))).decode()
    return {'responseData': {'qpay_account_id': p['acnt'], 'qr_image': img, 'qr_code': code}}


def vat(r):
    ref = r.get('refNo')
    if not ref or not r.get('vatQrData'):
        raise Err('arg')
    if ref in VAT:
        raise Err('dup')
    VAT[ref], c = r, CUST.get(r.get('mobileNo'), {})
    return {'refNo': ref, 'mobileNo': r.get('mobileNo'), 'VatID': r.get('VatID'), 'responseData': {
        'code': '0', 'msg': 'registered', 'status': '1', 'loginName': c.get('loginName', ''),
        'email': c.get('email', ''), 'isSendEmail': '1' if c.get('email') else '0'}}


def cancel(r):
    unpaid(inv(r.get('qrCode')))['state'] = 'closed'


def refund_qr(r):
    i = inv(r.get('qrCode'))
    paid(i)
    i['state'] = 'refunded'
    return sale(back(SALES[i['ref']]))


def sell(r):
    m, c = tan(r)
    s = move(c['acnt'], payee(r)['acnt'], amt(r.get('tranAmount')), msisdn=m, payee=r['payeeId'], pos=r.get('posNo'))
    return dict(sale(s), billId=r.get('billId'))


def invoices(r):
    payee(r)
    return {'responseData': [{'qr_code': k, 'tranAmount': '%.2f' % i['amt'], 'state': inv(k)['state']} for k, i in
                             list(INV.items()) if i['payee'] == r['payeeId'] and r.get('posNo') in (None, i['pos'])]}


def sales(r):
    m = tan(r)[0]
    return {'responseData': [dict(sale(s), payeeId=s.get('payee'), refunded=s.get('refunded'))
                             for s in SALES.values() if s.get('msisdn') == m]}


def balance(r):
    m, c = tan(r)
    return {'srcMsisdn': m, 'responseData': {'acntNo': c['acnt'], 'balance': '%.2f' % ACC[c['acnt']]['bal']}}


MAPI = {
    '1500': lambda r: {'tranDate': now()},
    '1608': sell,
    '1677': lambda r: sale(back(SALES.get(r.get('refNo')))),
    '1970': vat, '3051': invoice,
    '3064': lambda r: pay(inv(r.get('qrCode')), tan(r)[0], r.get('VatID')),
    '3065': lambda r: paid(inv(r.get('qrCode'))),
    '3066': cancel, '3067': refund_qr,
    '3068': invoices, '6170': balance, '6171': sales,
}


def mmm(r):
    tc, t = r.get('TC'), TERM.get(r.get('TN'))
    if tc == '1500':
        return {}
    if not t or t['MI'] != r.get('MI'):
        raise Err('payee')
    if r.get('PIN') != t['PIN']:
        raise Err('pin')
    if tc == '1000':
        LOGGED[r['TN']] = now()
        return {}
    if r['TN'] not in LOGGED:
        raise Err('sess')
    m, c = cust(r, 'CI')
    if tc == '1608':
        if r.get('TAN') != c['tan']:
            raise Err('pin')
        return {'SC': '0', 'RN': move(c['acnt'], PAYEE[t['MI']]['acnt'], amt(r.get('TA')), msisdn=m, pos=r['TN'])['ref']}
    if tc == '1677':
        a = amt(r.get('TA'))
        s = next((s for s in SALES.values() if s.get('pos') == r['TN'] and s.get('msisdn') == m and s['amt'] == a
                  and not s.get('refunded') and 'of' not in s), None)
        return {'SC': '0', 'RN': back(s)['ref']}
    raise Err('tt')


def session(r):
    m = SESS.get(r.get('sessionToken'))
    if not m:
        raise Err('sess')
    return m, CUST[m]


def login(r):
    m, c = cust(r)
    if not (r.get('pin') and r['pin'] == c['pin'] or r.get('pass') and r['pass'] == c['pass']):
        raise Err('pin')
    token = secrets.token_hex(16)
    SESS[token] = m
    return {'custId': c['custId'], 'firstName': c['firstName'], 'email': c['email'], 'custType': '1',
            'sessionToken': token, 'accessDate': now()}


def lookup(r):
    session(r)
    a = ACC.get(r.get('dstAcntNo')) or {}
    if not a:
        raise Err('acnt')
    return {'dstAcntNo': r['dstAcntNo'], 'dstAcntName': a['name'], 'dstAcntCur': a['cur']}


def params(r):
    c = session(r)[1]
    row = lambda i, k, a: {'itemName': k, 'itemName2': a['name'], 'value': '%.2f' % a.get('bal', 0), 'status': 1, 'order': i}
    return {'responseData': [{'paramName': 'accounts', 'paramData': [row(1, c['acnt'], ACC[c['acnt']])]},
                             {'paramName': 'payees', 'paramData': [row(i, k, p) for i, (k, p) in enumerate(PAYEE.items())]}]}


def transfer(r):
    m, c = session(r)
    if r.get('srcAcntNo') != c['acnt'] or r.get('dstAcntNo') not in ACC:
        raise Err('acnt')
    if r.get('pin') != c['pin']:
        raise Err('pin')
    return {'refNo': move(c['acnt'], r['dstAcntNo'], amt(r.get('tranAmount')), msisdn=m)['ref']}


def win32(r):
    m, c = session(r)
    if r.get('txnCode') != 100:
        raise Err('tt')
    rows = [dict(sale(s), dstAcntNo=s['dst']) for s in SALES.values() if s.get('msisdn') == m]
    return {'retData': rows, 'affectedRows': len(rows), 'retParams': [ACC[c['acnt']]['bal']]}


def phone(r):
    if r.get('mobileNo') not in CUST:
        raise Err('cust')
    return pay(inv(r.get('qr_code')), r['mobileNo'], r.get('VatID'))


def envelope(b):
    if not isinstance(b, dict) or 'EK' not in b:
        return b if isinstance(b, dict) else {}
    try:
        k = (KEY.decrypt(base64.b64decode(b['EK']), padding.PKCS1v15()).decode() + ' ' * 16)[:16]
        d, u = Cipher(algorithms.AES(k.encode()), modes.CBC(IV)).decryptor(), sympad.PKCS7(128).unpadder()
        sd = u.update(d.update(base64.b64decode(b['SD'])) + d.finalize()) + u.finalize()
    except Exception:
        raise Err('env')
    if base64.b64encode(hashlib.sha1(sd).digest()).decode() != b.get('SG'):
        raise Err('env')
    return dict(b, **json.loads(sd))


KEYS = {'mapi': ('responseCode', 'responseDesc', 'traceNo'), 'mmm': ('RC', 'RD', 'TR'),
        'win32': ('retType', 'retDesc', 'traceNo'), 'plain': ('code', 'msg', 'qr_code')}


def run(fmt, f, b):
    k, r = KEYS[fmt], b if isinstance(b, dict) else {}
    try:
        r = envelope(b)
        out = dict(zip(k, ('0', 'OK', r.get(k[2]))), **(f(r) or {}))
    except Exception as e:
        out = dict(zip(k, CODES[e.args[0] if isinstance(e, Err) else 'arg'] + (r.get(k[2]),)))
    if fmt == 'win32':
        out['retType'] = int(out['retType'])
    return out


def nes(n, b, h):
    if h.get('Cookie', '').partition('NESSESSION=')[2] != NES['session']:
        return 401, {'error': 'session expired'}
    ids, op = [str(x).strip(' "') for x in (b if isinstance(b, list) else str(b).strip('[] ').split(','))], h.get('op')
    if op == '16003000' and (h.get('company'), h.get('role')) == (NES['company'], NES['role']):
        p = NES['terminals'].get('/'.join(ids))
        if not p:
            return 404, {'error': 'unknown terminal ' + '/'.join(ids)}
        sub = {'{web}': 'http://%s/' % h['Host'], '{cardhost}': os.environ.get('CARDHOST_PORT', '7700'),
               '{otskey}': open(DATA + '/ots_key.xml').read().strip()}
        b64 = lambda k, v: base64.b64encode(png(v, 32) if k.startswith('pic') else v.encode()).decode()
        return {k: b64(k, v) if k.endswith('File') else sub.get(v, v).replace('{web}', sub['{web}']) for k, v in p.items()}
    if op in ('16002079', '16002081'):
        a = NES['font'] if op == '16002081' else {'name': 'IPPOS(v1.0)_sign.bin', 'text': NES['apps'].get(ids[0])}
        return {'name': a['name'], 'fileValue': base64.b64encode(a['text'].encode()).decode()} if a['text'] else {}
    return 400, {'error': 'unknown operation'}


def cardvat(n, b, h):
    b = b if isinstance(b, dict) else {}
    r = lambda code, msg, c={}: {'rrn': b.get('rrn'), 'code': code, 'msg': msg, 'issendmail': 1 if c.get('email') else 0,
                                 'email': c.get('email', '')}
    if not b.get('username') or b.get('password') != next((p['cardVatPassword'] for p in NES['terminals'].values()
                                                             if p['cardVatUserName'] == b['username']), None):
        return r(401, 'wrong user or password')
    if not b.get('rrn') or not b.get('qrdata'):
        return r(400, 'rrn and qrdata are required')
    if b['rrn'] in CARDVAT:
        return r(409, 'already registered')
    CARDVAT[b['rrn']] = b
    return r(0, 'registered', CUST.get(b.get('mobileno'), {}))


ROUTES = {
    'nesWeb/NesFront': nes, 'payment_service.php': cardvat,
    'api/mapi/TT': lambda n, b, h: run('mmm', mmm, b) if n == '200' else run('mapi', MAPI.get(n, tt), b),
    'api/mmm/POSTTran': lambda n, b, h: run('mmm', mmm, b),
    'api/bumm/TT': lambda n, b, h: run('mapi', {'1000': login, '1100': lookup, '1219': params, '1300': transfer}.get(n, tt), b),
    'api/win32/Win32Execute': lambda n, b, h: run('win32', win32, b),
    'pay': lambda n, b, h: run('plain', phone, b),
}


def tt(r):
    raise Err('tt')


class H(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def do_POST(self):
        m = re.match(r'/*(.*?)(\d*)$', self.path.split('?')[0])
        f = ROUTES.get(m.group(1)) or ROUTES.get(m.group(0).lstrip('/'))
        raw = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        try:
            b = json.loads(raw or 'null')
        except ValueError:
            b = raw.decode('utf-8', 'replace')
        with LOCK:
            out = f(m.group(2), b, self.headers) if f else (404, {})
        code, out = out if isinstance(out, tuple) else (200, out)
        data = json.dumps(out, ensure_ascii=False).encode()
        self.send_response(code)
        for k, v in (('Content-Type', 'application/json; charset=utf-8'), ('Content-Length', len(data)), ('Connection', 'close'),
                     ('PV', self.headers.get('PV', '')), ('TT', self.headers.get('TT', '')), ('RS', '0')):
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *a):
        pass


if __name__ == '__main__':
    server = ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), H)
    print('web ready', flush=True)
    server.serve_forever()
