#!/usr/bin/env bash
# Starts ElmeVio on this machine: builds it, starts the stand-ins (two emulated printers, the web APIs, the update
# storage in Azurite with version 1.1.0 published, behind the web APIs' sign-in and vault) and the host
# (stubs/ElmeVio.Host), which prints the address to open. Ctrl+C closes the app's window (its close flow runs), then
# stops everything; a second Ctrl+C stops at once. Options go to the host, e.g. ./start.sh --urls http://127.0.0.1:5100
set -euo pipefail
cd "$(dirname "$0")"

dotnet build stubs/PrinterEmulator/PrinterEmulator.csproj -v q -nologo -clp:ErrorsOnly
dotnet build stubs/WebApis/WebApis.csproj -v q -nologo -clp:ErrorsOnly
dotnet build stubs/ElmeVio.Host/ElmeVio.Host.csproj -v q -nologo -clp:ErrorsOnly

export LANG=en_GB.UTF-8 MAGSHARP_SCAN_SUBNET=127.0.0
export ELMEVIO_CRM_URL=http://127.0.0.1:5080/rest/v11/ ELMEVIO_ANALYTICS_URL=http://127.0.0.1:5080/mp/collect
# The update source: Azurite's table and blob services, the web APIs' sign-in and vault over HTTPS with a certificate
# that only this run trusts; every HTTPS request goes through the web APIs' proxy, which refuses hosts off this machine.
export ELMEVIO_TABLE_URL=http://127.0.0.1:10002/devstoreaccount1 ELMEVIO_BLOB_URL=http://127.0.0.1:10000/devstoreaccount1
export ELMEVIO_VAULT_URL=https://standin-vault.localhost:5443 AZURE_AUTHORITY_HOST=https://127.0.0.1:5443
export HTTPS_PROXY=http://127.0.0.1:5079 SSL_CERT_FILE=${TMPDIR:-/tmp}/elmevio-ca-$$.pem

# Background jobs of a script ignore Ctrl+C's SIGINT (Azurite, which handles it itself, runs in a session of its own):
# the trap hands it to them as SIGTERM.
# The stand-ins stop once the host has quit.
trap 'if [[ -n ${host:-} ]]; then kill -TERM $host || true; else kill -TERM ${emulator:-} ${azurite:-} ${webapis:-} 2>/dev/null; exit 130; fi' INT TERM
dotnet stubs/PrinterEmulator/bin/Debug/net10.0/PrinterEmulator.dll --printer 127.0.0.2 --printer 127.0.0.3:wifi &
emulator=$!
setsid node stubs/Azurite/node_modules/azurite/dist/src/azurite.js --silent --inMemoryPersistence --skipApiVersionCheck --disableTelemetry \
  --blobHost 127.0.0.1 --blobPort 10000 --queueHost 127.0.0.1 --queuePort 10001 --tableHost 127.0.0.1 --tablePort 10002 &
azurite=$!
until (: </dev/tcp/127.0.0.1/10002) 2>/dev/null; do sleep 0.2; done
dotnet stubs/WebApis/bin/Debug/net10.0/WebApis.dll --urls 'http://127.0.0.1:5080;https://127.0.0.1:5443' --proxy 5079 \
  --ca-bundle "$SSL_CERT_FILE" --update-table $ELMEVIO_TABLE_URL --update-blob $ELMEVIO_BLOB_URL --update-publish 1.1.0 &
webapis=$!
until [[ -s $SSL_CERT_FILE ]]; do sleep 0.2; done
dotnet stubs/ElmeVio.Host/bin/Debug/net10.0/ElmeVio.Host.dll "$@" &
host=$!
while kill -0 $host 2>/dev/null; do wait $host || true; done
kill -TERM $emulator $azurite $webapis 2>/dev/null || true
wait
rm -f "$SSL_CERT_FILE"
