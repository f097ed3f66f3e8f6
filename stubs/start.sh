#!/usr/bin/env bash
# Builds the launcher and the stand-ins, starts the stand-in release server on stubs/release and
# the launcher in the client folder (first argument, default ./cliente) beside the stand-in Main.exe,
# with the launcher's .exe.config pointing Origin at that server. Under Xvfb where there is no display.
set -e
cd "$(dirname "$0")/.."
for project in src/Launcher.csproj stubs/ReleaseServer/ReleaseServer.csproj stubs/Main/Main.csproj; do dotnet build "$project" -c Release --nologo -v q; done
client=$(realpath -m "${1:-cliente}"); port=${PORT:-8765}
mkdir -p "$client"
cp src/bin/Release/net48/Launcher-MU-LEALTAD.exe stubs/Main/bin/Release/net48/Main.exe "$client/"
echo "<configuration><appSettings><add key=\"Origin\" value=\"http://127.0.0.1:$port/\"/></appSettings></configuration>" > "$client/Launcher-MU-LEALTAD.exe.config"
mono stubs/ReleaseServer/bin/Release/net48/ReleaseServer.exe stubs/release "$port" & server=$!
trap 'kill $server' EXIT
sleep 1
cd "$client"
if [ -n "$DISPLAY" ]; then mono Launcher-MU-LEALTAD.exe; else xvfb-run -a mono Launcher-MU-LEALTAD.exe; fi
