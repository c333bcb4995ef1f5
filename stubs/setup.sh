#!/usr/bin/env bash
# Stand-in setup for the Windows parts that the tests reach (see README):
# Windows PowerShell -> PowerShell 7 from NuGet; winsqlite3.dll -> Debian's libsqlite3.
set -euo pipefail
tools=/opt/stargate-stubs
if [ ! -x "$tools/pwsh" ]; then
  dotnet tool install --tool-path "$tools" PowerShell --version 7.6.10 >/dev/null
fi
# Mono looks the engine callers' relative name up on PATH literally, then runs it from that folder.
bin=/usr/local/bin
ln -sf "$tools/pwsh" "$bin/WindowsPowerShell\\v1.0\\powershell.exe"
mkdir -p "$bin/WindowsPowerShell/v1.0"
ln -sf "$tools/pwsh" "$bin/WindowsPowerShell/v1.0/powershell.exe"
# ModrinthLocation's DllImport("winsqlite3.dll") reaches libwinsqlite3.so on the library path.
if ! ldconfig -p | grep -q 'libsqlite3.so.0 '; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq libsqlite3-0 >/dev/null
fi
lib=$(ldconfig -p | awk '/libsqlite3.so.0 / { print $NF; exit }')
ln -sf "$lib" "$(dirname "$lib")/libwinsqlite3.so"
