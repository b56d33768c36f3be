#!/usr/bin/env bash
# Starts ElmeVio on this machine: builds it, starts the stand-ins (two emulated printers, the web APIs) and the host
# (stubs/ElmeVio.Host), which prints the address to open. Ctrl+C closes the app's window (its close flow runs), then
# stops everything; a second Ctrl+C stops at once. Options go to the host, e.g. ./start.sh --urls http://127.0.0.1:5100
set -euo pipefail
cd "$(dirname "$0")"

dotnet build stubs/PrinterEmulator/PrinterEmulator.csproj -v q -nologo -clp:ErrorsOnly
dotnet build stubs/WebApis/WebApis.csproj -v q -nologo -clp:ErrorsOnly
dotnet build stubs/ElmeVio.Host/ElmeVio.Host.csproj -v q -nologo -clp:ErrorsOnly

export LANG=en_GB.UTF-8 MAGSHARP_SCAN_SUBNET=127.0.0
export ELMEVIO_CRM_URL=http://127.0.0.1:5080/rest/v11/ ELMEVIO_ANALYTICS_URL=http://127.0.0.1:5080/mp/collect

# Background jobs of a script ignore Ctrl+C's SIGINT: the trap hands it to them as SIGTERM.
# The stand-ins stop once the host has quit.
trap 'if [[ -n ${host:-} ]]; then kill -TERM $host || true; else kill -TERM ${emulator:-} ${webapis:-} 2>/dev/null; exit 130; fi' INT TERM
dotnet stubs/PrinterEmulator/bin/Debug/net10.0/PrinterEmulator.dll --printer 127.0.0.2 --printer 127.0.0.3:wifi &
emulator=$!
dotnet stubs/WebApis/bin/Debug/net10.0/WebApis.dll --urls http://127.0.0.1:5080 &
webapis=$!
dotnet stubs/ElmeVio.Host/bin/Debug/net10.0/ElmeVio.Host.dll "$@" &
host=$!
while kill -0 $host 2>/dev/null; do wait $host || true; done
kill -TERM $emulator $webapis 2>/dev/null || true
wait
