#!/usr/bin/env bash
# Stand-in for the board on its serial cable: these machines have no serial port and no board.
# Usage: stubs/serial-device.sh COMMAND [ARGS...]
# socat makes a pseudo-terminal pair: /dev/ttyUSB0 for the library (CLICKER_PORT) and
# /tmp/clicker-board for whoever plays the board (CLICKER_DEVICE). COMMAND runs in a private
# mount namespace with a tmpfs over /sys/class, so SerialPort.GetPortNames lists /dev/ttyUSB0,
# and with modem-lines.c preloaded, so Open can raise DTR and RTS on a pseudo-terminal.
set -eu
stubs=$(cd "$(dirname "$0")" && pwd)
export CLICKER_PORT=/dev/ttyUSB0 CLICKER_DEVICE=/tmp/clicker-board
build=$(mktemp -d)
gcc -shared -fPIC -o "$build/modem-lines.so" "$stubs/modem-lines.c" -ldl

socat pty,link=$CLICKER_PORT,raw,echo=0 pty,link=$CLICKER_DEVICE,raw,echo=0 &
socat_pid=$!
trap 'kill $socat_pid; wait $socat_pid || true; rm -rf "$build"' EXIT
until [ -e $CLICKER_PORT ] && [ -e $CLICKER_DEVICE ]; do sleep 0.1; done
echo "serial-device: library side $CLICKER_PORT, board side $CLICKER_DEVICE" >&2

status=0
LD_PRELOAD=$build/modem-lines.so unshare -m sh -c 'mount -t tmpfs none /sys/class && exec "$@"' sh "$@" || status=$?
exit $status
