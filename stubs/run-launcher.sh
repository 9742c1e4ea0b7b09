#!/bin/sh
# Stand-in for Windows starting the launcher. On a first install (GAMEDIR holds no launcher) it
# builds src and bundles it with mkbundle into GAMEDIR, so that the launcher is its own executable
# as on Windows; then it starts the launcher that GAMEDIR holds, there, with MONO_IOMAP=all.
set -e
game=${1:?usage: run-launcher.sh GAMEDIR}
name="DBO Launcher.exe"
src=$(cd "$(dirname "$0")/../src" && pwd)
mkdir -p "$game"
if [ ! -e "$game/$name" ]; then
    dotnet build "$src" -c Release >&2
    out="$src/bin/Release/net48"
    mkbundle --simple -o "$game/$name" "$out/$name" \
        --machine-config /etc/mono/4.5/machine.config --config /etc/mono/config >&2
    [ -e "$game/$name.config" ] || cp "$out/$name.config" "$game/"
fi
cd "$game"
MONO_IOMAP=all exec "./$name"
