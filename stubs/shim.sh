#!/usr/bin/env bash
# Runs a command with the pty shim preloaded (stand-in support, see ptyshim.c), building it first,
# and with MONO_IOMAP=all, as the code joins paths with backslashes:
#   bash stubs/shim.sh mono mivolor/bin/Debug/net48/mivolor.exe 1220
set -e
STUBS=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$STUBS/run"
[ "$STUBS/run/ptyshim.so" -nt "$STUBS/ptyshim.c" ] || gcc -shared -fPIC -O2 -o "$STUBS/run/ptyshim.so" "$STUBS/ptyshim.c" -ldl
export LD_PRELOAD="$STUBS/run/ptyshim.so${LD_PRELOAD:+:$LD_PRELOAD}"
export MONO_IOMAP=all   # the code joins paths with backslashes
exec "$@"
