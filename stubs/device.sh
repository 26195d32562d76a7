#!/usr/bin/env bash
# Stand-in for a device on a serial cable: a socat pty pair, with BootDevice (the stand-in for
# the device's boot loader) on one end. Run `dotnet build` first.
# Usage: bash stubs/device.sh [PAUSE_MS (default 100)] [IMAGE_FILE (default in the pair's folder)]
# It prints the port name to type into the window; Ctrl-C ends it.
set -e
cd "$(dirname "$0")/.."
gcc -shared -fPIC -o stubs/ptyserial.so stubs/ptyserial.c -ldl
dir=$(mktemp -d)
socat pty,raw,echo=0,link=$dir/device pty,raw,echo=0,link=$dir/port &
trap "kill $!" EXIT
while [ ! -e $dir/port ] || [ ! -e $dir/device ]; do sleep 0.1; done
echo "Port name for the window: $dir/port"
LD_PRELOAD=$PWD/stubs/ptyserial.so mono stubs/BootDevice/bin/Debug/net48/BootDevice.exe \
    $dir/device ${1:-100} ${2:-$dir/image.bin}
