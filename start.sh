#!/usr/bin/env bash
# Builds Pelex and the user32 stand-in, then starts it under Mono with its data in PELEX_HOME
# (./home unless set), under xvfb-run when no display is set. Arguments go on to Pelex.
set -e
cd "$(dirname "$0")"
dotnet build src/Pelex.csproj -nologo -v q
out=src/bin/Debug/net48
# Mono looks for user32.dll's functions in libuser32.so beside the program.
gcc -shared -fPIC -O2 -o "$out/libuser32.so" stubs/user32/user32.c
export PELEX_HOME="${PELEX_HOME:-$PWD/home}"
if [ -z "$DISPLAY" ]; then
    exec xvfb-run -a -s "-screen 0 1280x900x24" mono "$out/Pelex.exe" "$@"
fi
exec mono "$out/Pelex.exe" "$@"
