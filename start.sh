#!/usr/bin/env bash
# Builds Pelex and the stand-ins, lays the stand-in engine where Pelex finds it (not with
# --no-engine), then starts Pelex under Mono with its data in PELEX_HOME (./home unless set),
# under xvfb-run when no display is set. Other arguments go on to Pelex.
set -e
cd "$(dirname "$0")"
engine=yes args=()
for arg in "$@"; do
    if [ "$arg" = --no-engine ]; then engine=no; else args+=("$arg"); fi
done
out=src/bin/Debug/net48
for project in src/Pelex.csproj stubs/engine/adb/adb.csproj stubs/engine/scrcpy/scrcpy.csproj; do
    dotnet build "$project" -nologo -v q
done
# Mono looks for user32.dll's functions in libuser32.so beside the program.
gcc -shared -fPIC -O2 -o "$out/libuser32.so" stubs/user32/user32.c
export PELEX_HOME="${PELEX_HOME:-$PWD/home}"
if [ $engine = yes ]; then
    # Where Engine.Folder finds a downloaded engine; the phones file keeps the tester's edits.
    folder="$PELEX_HOME/engine/scrcpy-win64-v5.0.1"
    mkdir -p "$folder"
    cp stubs/engine/adb/bin/Debug/net48/adb.exe stubs/engine/scrcpy/bin/Debug/net48/scrcpy.exe stubs/engine/scrcpy-server "$folder/"
    [ -f "$folder/phones.txt" ] || cp stubs/engine/phones.txt "$folder/"
fi
if [ -z "$DISPLAY" ]; then
    exec xvfb-run -a -s "-screen 0 1280x900x24" mono "$out/Pelex.exe" "${args[@]}"
fi
exec mono "$out/Pelex.exe" "${args[@]}"
