#!/bin/bash
# Starts the program against the device stand-in (stubs/Device.cs), not a real device: builds what
# is missing, joins a pty pair with socat, starts the stand-in on one end with the banner given
# ($1: wordclock, atxmega, layer4 or plain; $2: its flash size), points PortName at the other end,
# and runs the program. The stand-in writes its flash to stubs/bin/flash.bin.
cd "$(dirname "$0")/.."
[ -f src/bin/Debug/net48/Boot_Loader.exe ] || dotnet build src || exit
[ -f stubs/bin/Debug/net48/Device.exe ] || dotnet build stubs || exit
[ -f stubs/ptyserial.so ] || gcc -shared -fPIC -o stubs/ptyserial.so stubs/ptyserial.c -ldl || exit
dir=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null; rm -rf "$dir"' EXIT
socat pty,raw,echo=0,link=$dir/device pty,raw,echo=0,link=$dir/port &
until [ -e $dir/port ]; do sleep 0.1; done
mono stubs/bin/Debug/net48/Device.exe $dir/device ${1:-wordclock} stubs/bin/flash.bin $2 &
sed -i "s|<value>.*</value>|<value>$(readlink -f $dir/port)</value>|" src/bin/Debug/net48/Boot_Loader.exe.config
LD_PRELOAD=$PWD/stubs/ptyserial.so mono src/bin/Debug/net48/Boot_Loader.exe
