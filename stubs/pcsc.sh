#!/usr/bin/env bash
# Starts pcscd (its vpcd driver gives the virtual reader "Virtual PCD 00 00") unless it runs with vpcd
# listening (else restarts it once vpcd's ports are free), then
# puts the virtual ID card (vpcd_card.py) with a card file into the reader, or takes it out.
# usage: stubs/pcsc.sh insert stubs/data/idcard1.txt | stubs/pcsc.sh remove
set -u
pidf=/tmp/vpcd_card.pid log=/tmp/vpcd_card.log
card=$(realpath "${2:-.}")
# vpcd's ports 35963/35964 (hex 8C7B/8C7C) in use; with 0A, listened on
vpcd_ports() { awk -v st="${1:-}" '$2 ~ /:8C7[BC]$/ && (st == "" || $4 == st)' /proc/net/tcp /proc/net/tcp6 2>/dev/null | grep -q .; }
# they lie in the ephemeral range: keep them from outgoing connections where the kernel lets us
res=/proc/sys/net/ipv4/ip_local_reserved_ports
grep -q 35963 $res 2>/dev/null || { r=$(cat $res); echo "${r:+$r,}35963-35964" >$res; } 2>/dev/null
if pidof pcscd >/dev/null && ! vpcd_ports 0A; then  # started while vpcd could not bind: no virtual reader
  kill "$(tr -dc 0-9 </run/pcscd/pcscd.pid 2>/dev/null || pidof pcscd)"
  for i in $(seq 50); do pidof pcscd >/dev/null || break; sleep 0.1; done
fi
if ! pidof pcscd >/dev/null; then
  for i in $(seq 130); do vpcd_ports || break; sleep 0.5; done  # a TIME_WAIT ends within a minute
  pcscd </dev/null >/dev/null 2>&1
  for i in $(seq 50); do [ -S /run/pcscd/pcscd.comm ] && vpcd_ports 0A && break; sleep 0.1; done
fi
[ -f $pidf ] && kill "$(cat $pidf)" 2>/dev/null && sleep 1  # pcscd sees the card gone
rm -f $pidf
case "$1" in
  insert)
    : >$log
    python3 "$(dirname "$0")/vpcd_card.py" "$card" </dev/null >$log 2>&1 &
    echo $! >$pidf
    for i in $(seq 100); do grep -q ready $log && sleep 0.3 && exit 0; sleep 0.1; done
    echo "no card in the reader: $(cat $log)" >&2; exit 1 ;;
  remove) ;;
  *) echo "usage: $0 insert CARDFILE | remove" >&2; exit 2 ;;
esac
