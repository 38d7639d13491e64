#!/bin/sh
# Stand-in tooling (not product code): runs a command (by default the program) with a serial port
# /dev/$SERIAL_NAME (default ttyUSB7) that is really a pseudo-terminal bridged by socat to the
# stand-in's wired sensor bus on TCP (start the stand-in first). On Linux System.IO.Ports lists a
# port only when /sys/class/tty/<name>/device/tty exists, so the command runs in a private mount
# namespace where /sys/class/tty also shows <name>, and with ptyshim.so preloaded so that
# DtrEnable/RtsEnable work on the pty. Needs root (mount namespace, link in /dev), gcc and socat.
#   stubs/serial/run-with-serial-port.sh [command...]     WIRED_PORT=32768 SERIAL_NAME=ttyUSB7
set -eu
here=$(cd "$(dirname "$0")" && pwd)
name=${SERIAL_NAME:-ttyUSB7}
port=${WIRED_PORT:-32768}
[ ! -e "/dev/$name" ] || { echo "/dev/$name already exists; pick another SERIAL_NAME" >&2; exit 1; }
work=$(mktemp -d)
bridge=
trap 'rm -f "/dev/$name"; [ -z "$bridge" ] || kill "$bridge" 2>/dev/null; rm -rf "$work"' EXIT
trap 'exit 130' INT TERM
gcc -shared -fPIC -O2 -o "$work/ptyshim.so" "$here/ptyshim.c" -ldl
# The bridge starts again whenever the stand-in drops it, so a stopped and restarted stand-in
# comes back on the same port name (the name links to socat's link to the current pty).
( s=; trap 'kill $s 2>/dev/null; exit 0' TERM
  while :; do socat pty,raw,echo=0,link="$work/pty" tcp:127.0.0.1:"$port",forever & s=$!; wait $s || :; sleep 1; done ) &
bridge=$!
while [ ! -e "$work/pty" ]; do kill -0 "$bridge" || exit 1; sleep 0.1; done
pty=$(readlink "$work/pty")
ln -s "$work/pty" "/dev/$name"
# The tty class as the namespace will see it: every real entry plus <name> with its device number.
mkdir -p "$work/tty/$name/device/tty"
for entry in /sys/class/tty/*; do ln -s "$(readlink -f "$entry")" "$work/tty/"; done
printf '%d:%d\n' "0x$(stat -L -c %t "$pty")" "0x$(stat -L -c %T "$pty")" > "$work/tty/$name/dev"
[ $# -gt 0 ] || set -- dotnet run --project "$here/../../src/ValraDor.csproj"
echo "serial port /dev/$name -> $pty -> stand-in wired bus on 127.0.0.1:$port"
unshare -m sh -c 'mount --bind "$1" /sys/class/tty && shift && LD_PRELOAD="$1" && shift && export LD_PRELOAD && "$@"' \
    sh "$work/tty" "$work/ptyshim.so" "$@"
