#!/usr/bin/env bash
# Starts the stand-ins on loopback: the serial link (a socat pty pair), the PAX terminal stand-in
# (pax.py) on one end, the card host stand-in (cardhost.py) on TCP and TLS, the T1000 stand-in (t1000.py)
# on a second pair, and the web stand-in (web.py). Writes hostcert.cer and hostcertname.txt beside every built EVTEVEX.dll (t1000-client.cer
# beside ECRT1000.dll). Prints what to use; `start.sh stop` ends them.
# Environment: RUN (state folder, default stubs/run), CARDHOST_PORT (default 7700; TLS is +1, TLS for the T1000 +2),
# WEB_PORT (web stand-in, default 8087).
set -euo pipefail
STUBS=$(cd "$(dirname "$0")" && pwd)
ROOT=$(dirname "$STUBS")
RUN=${RUN:-$STUBS/run}
mkdir -p "$RUN"
if [ -f "$RUN/pids" ]; then kill $(cat "$RUN/pids") 2>/dev/null || true; rm -f "$RUN/pids"; fi
[ "${1:-}" = stop ] && exit 0
PORT=${CARDHOST_PORT:-7700}
TLS_PORT=$((PORT + 1))
WEB_PORT=${WEB_PORT:-8087}

[ -f "$RUN/hostcert.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=cardhost \
    -keyout "$RUN/hostkey.pem" -out "$RUN/hostcert.pem" 2>/dev/null
find "$ROOT" -path '*/bin/*' -name EVTEVEX.dll -printf '%h\n' | while read -r dir; do
    cp "$RUN/hostcert.pem" "$dir/hostcert.cer"
    printf cardhost > "$dir/hostcertname.txt"
done

socat pty,raw,echo=0,link="$RUN/pax-pos" pty,raw,echo=0,link="$RUN/pax-dev" >/dev/null 2>"$RUN/socat.log" &
echo $! >> "$RUN/pids"
for _ in $(seq 50); do [ -e "$RUN/pax-dev" ] && [ -e "$RUN/pax-pos" ] && break; sleep 0.1; done
# holding the register's end open keeps the link up while the program closes and reopens the port
sleep infinity 3<>"$RUN/pax-pos" >/dev/null 2>&1 &
echo $! >> "$RUN/pids"

# T1000 relays: TLS for the name "pos" on port +2, with the stand-in's certificate (stubs/data), which Mono must trust
POS=$STUBS/data/t1000-host
mkdir -p "$STUBS/run"
[ -f "$POS.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=pos -addext subjectAltName=DNS:pos \
    -keyout "$POS-key.pem" -out "$POS.pem" 2>/dev/null
[ -f "$STUBS/run/t1000-client.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=ecr \
    -keyout /dev/null -out "$STUBS/run/t1000-client.pem" 2>/dev/null
cert-sync --user "$POS.pem" >/dev/null 2>&1 || true
find "$ROOT" -path '*/bin/*' -name ECRT1000.dll -printf '%h\n' | while read -r dir; do cp "$STUBS/run/t1000-client.pem" "$dir/t1000-client.cer"; done

python3 "$STUBS/cardhost.py" --tcp "$PORT" --tls "$TLS_PORT:$RUN/hostcert.pem:$RUN/hostkey.pem" --tls "$((PORT + 2)):$POS.pem:$POS-key.pem" >"$RUN/cardhost.log" 2>&1 &
echo $! >> "$RUN/pids"
python3 "$STUBS/pax.py" "$RUN/pax-dev" "$RUN" >"$RUN/pax.log" 2>&1 &
echo $! >> "$RUN/pids"
for _ in $(seq 50); do grep -q ready "$RUN/pax.log" 2>/dev/null && grep -q ready "$RUN/cardhost.log" && break; sleep 0.1; done

# T1000 terminal stand-in (t1000.py) on its own pty pair: register side RUN/t1000-pos, terminal side RUN/t1000-dev
socat pty,raw,echo=0,link="$RUN/t1000-pos" pty,raw,echo=0,link="$RUN/t1000-dev" >/dev/null 2>>"$RUN/socat.log" &
echo $! >> "$RUN/pids"
for _ in $(seq 50); do [ -e "$RUN/t1000-dev" ] && [ -e "$RUN/t1000-pos" ] && break; sleep 0.1; done
sleep infinity 3<>"$RUN/t1000-pos" >/dev/null 2>&1 &
echo $! >> "$RUN/pids"
python3 "$STUBS/t1000.py" "$RUN/t1000-dev" "$RUN" "$PORT" >"$RUN/t1000.log" 2>&1 &
echo $! >> "$RUN/pids"
for _ in $(seq 50); do grep -q ready "$RUN/t1000.log" 2>/dev/null && break; sleep 0.1; done

# the web stand-in: NES profile, OTS and card VAT services
python3 "$STUBS/web.py" "$WEB_PORT" >"$RUN/web.log" 2>&1 &
echo $! >> "$RUN/pids"
for _ in $(seq 50); do grep -q ready "$RUN/web.log" 2>/dev/null && break; sleep 0.1; done

# the terminal maker's tool stand-ins (stubs/tools, built with Payment.sln) go beside every built EVTEVEX.dll,
# with bpa.run telling bpa.exe where RUN is: a program using EVTEVEX runs them from its working directory
find "$ROOT" -path '*/bin/*' -name EVTEVEX.dll -printf '%h\n' | while read -r dir; do
    cp -p "$STUBS"/tools/bin/Debug/net48/*.exe "$dir/" 2>/dev/null && printf %s "$RUN" > "$dir/bpa.run" || true
done

cat > "$RUN/env" <<ENV
DEVICE_PORT=$RUN/pax-pos
CARDHOST_PORT=$PORT
CARDHOST_TLS_PORT=$TLS_PORT
T1000_PORT=$RUN/t1000-pos
ENV
echo "Terminal serial port (DevicePort): $RUN/pax-pos"
echo "Card host: 127.0.0.1 port $PORT (TCP), port $TLS_PORT (TLS, certificate name cardhost)"
echo "T1000 terminal serial port: $RUN/t1000-pos (card host TLS for the name pos: port $((PORT + 2)))"
echo "Web stand-in (NES, OTS, card VAT): http://127.0.0.1:$WEB_PORT/"
echo "Run programs that open the port through: bash $STUBS/shim.sh <command>"
