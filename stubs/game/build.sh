#!/bin/sh
# Stand-in for the game client's files: build.sh OUTROOT BUILD writes
#   OUTROOT/_classic_beta_/WowB.exe  small managed start program (wowb_start.cs): marks the native
#                                    stand-in executable (downloads carry no execute bit), starts it and
#                                    waits for it, so the running game is a native process that Mono
#                                    names "WowB", as the launcher's game poll expects
#   OUTROOT/_classic_beta_/native/WowB.exe  native program (wowb.c) that stays open until closed
#   OUTROOT/_forever_/Wow.exe        small PE whose FileVersion string is BUILD (read by the
#                                    launcher's installed-build check); the starter carries it too
set -e
[ $# -eq 2 ] || { echo "usage: $0 OUTROOT BUILD" >&2; exit 2; }
here=$(cd "$(dirname "$0")" && pwd)
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
mkdir -p "$1/_classic_beta_/native" "$1/_forever_"
gcc -O2 -s -o "$1/_classic_beta_/native/WowB.exe" "$here/wowb.c"
python3 "$here/verres.py" "$2" "$tmp/v.res"
mcs -nologo -out:"$1/_classic_beta_/WowB.exe" -win32res:"$tmp/v.res" "$here/wowb_start.cs" >/dev/null
printf 'class Wow { static void Main() { } }\n' > "$tmp/w.cs"
mcs -nologo -out:"$1/_forever_/Wow.exe" -win32res:"$tmp/v.res" "$tmp/w.cs" >/dev/null
