#!/usr/bin/env bash
# Runs examples/BookingExample against a PostgreSQL started here on loopback, then stops it.
set -euo pipefail
cd "$(dirname "$0")/.."

PG_PORT=$(( ${BELDAREX_PORT_BASE:-55430} + 2 ))
work=$(mktemp -d /tmp/beldarex-example.XXXXXX)
chmod 755 "$work"
. scripts/postgres.sh
trap 'pg_stop; rm -rf "$work"' EXIT

pg_start
export BELDAREX_EXAMPLE_DB="Host=127.0.0.1;Port=$PG_PORT;Username=postgres;Database=beldarex_example"
dotnet run --project examples/BookingExample
