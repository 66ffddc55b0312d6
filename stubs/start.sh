#!/usr/bin/env bash
# Start command with the stand-ins (README). Builds what is not built, compiles the modem-line library
# stubs/ptyserial.c, masks every /dev/ttyS* (this machine's console) in a private mount namespace, joins
# the sensor stand-in stubs/BTD200Sensor to /dev/ttyUSB0 with socat, and runs the program through the
# launcher stubs/SerialEvents on the current DISPLAY; socat stops when the program exits.
#   stubs/start.sh [--version a.b.c.d] [--bootloader]    sensor options, passed on
#   stubs/start.sh test                                  runs every test in the same sandbox instead
set -eu
cd "$(dirname "$0")/.."
if [ -z "${BTD200_SANDBOX:-}" ]; then
  dotnet build BTD200FirmwareUpdate.slnx -nologo -v q
  gcc -shared -fPIC -o stubs/ptyserial.so stubs/ptyserial.c -ldl
  export BTD200_SANDBOX=1
  exec unshare -m sh -c 'for p in /dev/ttyS*; do [ -e "$p" ] && mount --bind /dev/null "$p"; done; exec "$@"' sh "$0" "$@"
fi
export LD_PRELOAD="$PWD/stubs/ptyserial.so" MONO_IOMAP=all
if [ "${1:-}" = test ]; then
  exec dotnet test BTD200FirmwareUpdate.slnx --no-build
fi
socat PTY,link=/dev/ttyUSB0,raw,echo=0 EXEC:"mono $PWD/stubs/BTD200Sensor/bin/Debug/net48/BTD200Sensor.exe $*" &
sensor=$!
trap 'kill $sensor 2>/dev/null' EXIT
while [ ! -e /dev/ttyUSB0 ]; do sleep 0.1; done
mono src/bin/Debug/net48/SerialEvents.exe
