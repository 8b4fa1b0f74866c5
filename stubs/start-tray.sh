#!/usr/bin/env bash
# Starts the tray program (ObteDor) here with the stand-ins: builds what they need if missing, puts
# the launcher stand-ins beside the built tray and starts it from stubs/ with PATH, LD_LIBRARY_PATH
# and MONO_IOMAP=all set. Its arguments go on to the tray (such as --data-root DIR).
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$stubs")
bin="$root/ObteDor/bin/Debug/net48"
[ -f "$bin/ObteDor.exe" ] || dotnet build "$root/ObteDor/ObteDor.csproj"
[ -f "$stubs/libadvapi32.so" ] || gcc -shared -fPIC -o "$stubs/libadvapi32.so" "$stubs/advapi32.c"
(cd "$root" && dotnet tool restore > /dev/null)
cp "$stubs/Open-DradeZaConsole.ps1" "$stubs/Open-DradeZaAgentBrowser.ps1" "$bin/"
export DRADEZA_SERVICE_STATE="${DRADEZA_SERVICE_STATE:-/tmp/dradeza-stubs/service-state}"
export DRADEZA_STUB_LOG="${DRADEZA_STUB_LOG:-/tmp/dradeza-stubs/stand-ins.log}"
mkdir -p "$(dirname "$DRADEZA_SERVICE_STATE")" "$(dirname "$DRADEZA_STUB_LOG")"
cd "$stubs"
PATH="$stubs:$PATH" LD_LIBRARY_PATH="$stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" MONO_IOMAP=all exec mono "$bin/ObteDor.exe" "$@"
