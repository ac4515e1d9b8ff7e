#!/usr/bin/env bash
# Runs its arguments as a command with this machine's own serial ports hidden: in a private mount
# namespace every /dev/ttyS*, /dev/ttyUSB* and /dev/ttyACM* that is a character device and not a
# link is covered by /dev/null, so opening it fails at once and nothing reaches the device. Links
# that stubs/printer.py makes in /dev stay visible. It preloads stubs/ptymodem.so, built here when
# missing, without which Mono cannot open a pseudo-terminal.
set -e
here=$(cd "$(dirname "$0")" && pwd)
[ -f "$here/ptymodem.so" ] || gcc -shared -fPIC -O2 -o "$here/ptymodem.so" "$here/ptymodem.c" -ldl

if [ "$1" != --hidden ]; then
    exec unshare -m "$0" --hidden "$@"
fi
shift
for port in /dev/ttyS* /dev/ttyUSB* /dev/ttyACM*; do
    if [ -c "$port" ] && [ ! -L "$port" ]; then
        mount --bind /dev/null "$port"
    fi
done
export LD_PRELOAD="$here/ptymodem.so${LD_PRELOAD:+:$LD_PRELOAD}"
exec "$@"
