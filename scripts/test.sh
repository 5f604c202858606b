#!/usr/bin/env bash
# Builds the library and runs its tests. It starts what the tests talk to, each on loopback, and
# stops it all at the end: PostgreSQL (standing in for SQL Server), moto_server (S3), Azurite
# (Azure Blob) and stubs/Loopback (the messaging gateways, the AI API and Google Cloud Storage).
set -euo pipefail
cd "$(dirname "$0")/.."

# BELDAREX_PORT_BASE moves the four ports, so that two runs on one machine don't meet.
base=${BELDAREX_PORT_BASE:-55430}
PG_PORT=$((base + 2)) S3_PORT=$((base + 3)) AZURE_PORT=$((base + 4)) LOOPBACK_PORT=$((base + 5))
work=$(mktemp -d /tmp/beldarex-test.XXXXXX)
chmod 755 "$work"
pids=()
. scripts/postgres.sh

cleanup() {
    for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
    pg_stop
    wait 2>/dev/null || true
    rm -rf "$work"
}
trap cleanup EXIT

wait_port() {
    for _ in $(seq 1 120); do
        (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        sleep 0.5
    done
    echo "nothing answered on port $1 ($2)" >&2
    return 1
}

pg_start

moto_server -H 127.0.0.1 -p "$S3_PORT" >"$work/moto.log" 2>&1 &
pids+=($!)

azurite_dir="${AZURITE_DIR:-$HOME/.cache/beldarex-azurite}"
[ -x "$azurite_dir/node_modules/.bin/azurite-blob" ] || npm install --silent --prefix "$azurite_dir" azurite@3.37.0 >/dev/null
"$azurite_dir/node_modules/.bin/azurite-blob" --blobHost 127.0.0.1 --blobPort "$AZURE_PORT" \
    --location "$work/azurite" --skipApiVersionCheck --silent >"$work/azurite.log" 2>&1 &
pids+=($!)

# The credential the gateway stand-in accepts; the tests send the same.
export BELDAREX_GATEWAY_KEY="loopback-gateway-key-$RANDOM"
dotnet build stubs/Loopback -v q --nologo >/dev/null
dotnet stubs/Loopback/bin/Debug/net10.0/Loopback.dll --urls "http://127.0.0.1:$LOOPBACK_PORT" >"$work/loopback.log" 2>&1 &
pids+=($!)

wait_port "$S3_PORT" moto_server
wait_port "$AZURE_PORT" Azurite
wait_port "$LOOPBACK_PORT" stubs/Loopback

export BELDAREX_TEST_DB="Host=127.0.0.1;Port=$PG_PORT;Username=postgres"
export BELDAREX_S3_URL="http://127.0.0.1:$S3_PORT"
export BELDAREX_AZURE_CONNECTION="DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint=http://127.0.0.1:$AZURE_PORT/devstoreaccount1;"
export BELDAREX_LOOPBACK_URL="http://127.0.0.1:$LOOPBACK_PORT"

dotnet test tests/BeldaRex.Tests --nologo "$@"
