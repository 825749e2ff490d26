#!/usr/bin/env bash
# Starts pcscd (its vpcd driver gives the virtual reader "Virtual PCD 00 00") unless it runs, then
# puts the virtual ID card (vpcd_card.py) with a card file into the reader, or takes it out.
# usage: stubs/pcsc.sh insert stubs/data/idcard1.txt | stubs/pcsc.sh remove
set -u
pidf=/tmp/vpcd_card.pid log=/tmp/vpcd_card.log
card=$(realpath "${2:-.}")
if ! pidof pcscd >/dev/null; then
  pcscd </dev/null >/dev/null 2>&1
  for i in $(seq 50); do [ -S /run/pcscd/pcscd.comm ] && break; sleep 0.1; done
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
