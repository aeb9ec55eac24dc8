#!/usr/bin/env bash
# Stand-in for the device on its serial cable: makes a socat pty pair whose host end is HOST,
# serves the far end with the device stand-in (stubs/Device, built by dotnet build or dotnet
# test), runs COMMAND, if given, with the pty stand-in (ptyioctl.c) preloaded, and stops
# the cable and the stand-in when it ends. Without COMMAND it serves until interrupted.
# Usage: stubs/device.sh HOST [COMMAND...]
set -eu
host=$1
shift
here=$(cd "$(dirname "$0")" && pwd)
work=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null; rm -rf "$work"' EXIT

gcc -shared -fPIC -o "$work/libptyioctl.so" "$here/ptyioctl.c" -ldl
socat pty,raw,echo=0,link="$host" pty,raw,echo=0,link="$work/device" &
while [ ! -e "$host" ] || [ ! -e "$work/device" ]; do sleep 0.1; done

export LD_PRELOAD="$work/libptyioctl.so"
mono "$here/Device/bin/Debug/net48/Device.exe" "$work/device" > "$work/device.log" 2>&1 &
until grep -qs serving "$work/device.log"; do sleep 0.1; done

if [ $# -gt 0 ]; then
    "$@"
else
    wait
fi
