#!/bin/sh
# Stand-in builder: compiles the native stand-ins (user32, kernel32, Steam client/API, dota2)
# into stubs/bin/ so unMuteDota runs under Mono on Linux.
# Usage: stubs/build.sh        Needs Debian packages: gcc libx11-dev
set -e
here=$(cd "$(dirname "$0")" && pwd)
out="$here/bin"
mkdir -p "$out"
flags="-O2 -Wall -shared -fPIC"
gcc $flags -o "$out/libuser32.so" "$here/user32.c" -lX11 -lpthread
gcc $flags -o "$out/libkernel32.so" "$here/kernel32.c" -ldl
gcc $flags -o "$out/steamclient64.dll" "$here/steamclient.c" -ldl
gcc $flags -o "$out/steam_api64.dll" "$here/steam_api.c"
gcc -O2 -Wall -o "$out/dota2" "$here/dota2.c"
echo "built into $out"
