#!/usr/bin/env bash
# Stand-in for the update site and the engine's download host, which these machines can't reach.
# Fills a folder (./site unless given) with versoes.json, two newer Pelex packages built from this
# source (versoes/Pelex-VERSION.zip, each holding its Pelex.exe) and scrcpy-win64-v5.0.1.zip holding
# the stand-in engine, then serves it on 127.0.0.1 (port PORT, 8765 unless set) with Python's
# http.server until stopped. Point Pelex at it with PELEX_UPDATES and PELEX_ENGINE (see README.md).
set -e
cd "$(dirname "$0")/../.."
site="$(realpath -m "${1:-site}")" port="${PORT:-8765}"
rm -rf "$site" && mkdir -p "$site/versoes" "$site/work/scrcpy-win64-v5.0.1"

# The stand-in engine, in the folder the real archive has.
for project in adb scrcpy; do
    dotnet build "stubs/engine/$project/$project.csproj" -nologo -v q -o "$site/work/$project"
done
cp "$site/work/adb/adb.exe" "$site/work/scrcpy/scrcpy.exe" stubs/engine/scrcpy-server stubs/engine/phones.txt \
    "$site/work/scrcpy-win64-v5.0.1/"
(cd "$site/work" && python3 -m zipfile -c "$site/scrcpy-win64-v5.0.1.zip" scrcpy-win64-v5.0.1)

# Each package holds Pelex.exe built with its version; versoes.json lists it with its checksum.
entries=()
for release in "1.2.0|2026-12-10|Reconexão mais rápida pelo Wi-Fi.|Contador de fps mais legível." \
               "1.1.0|2026-11-02|Pareamento com código no Android 11 ou mais novo."; do
    IFS='|' read -r version date news1 news2 <<< "$release"
    dotnet build src/Pelex.csproj -nologo -v q -p:Version="$version" -o "$site/work/pelex-$version"
    (cd "$site/work/pelex-$version" && python3 -m zipfile -c "$site/versoes/Pelex-$version.zip" Pelex.exe)
    sha=$(sha256sum "$site/versoes/Pelex-$version.zip" | cut -d' ' -f1)
    news="\"$news1\"${news2:+, \"$news2\"}"
    entries+=("{\"versao\": \"$version\", \"data\": \"$date\", \"novidades\": [$news], \"sha256\": \"$sha\"}")
done
(IFS=,; echo "[${entries[*]}]") > "$site/versoes.json"
rm -rf "$site/work"

echo "Site in $site, on http://127.0.0.1:$port/"
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$site"
