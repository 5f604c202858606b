# Sourced by scripts/test.sh and scripts/example.sh: starts PostgreSQL (standing in for SQL Server)
# on loopback, port $PG_PORT, with its data under $work; pg_stop stops it.
pg_bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)

# PostgreSQL refuses to run as root: it runs as its own user when this script is root.
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }

pg_start() {
    [ "$(id -u)" = 0 ] && chown postgres "$work"
    as_pg "$pg_bin/initdb" -D "$work/pg" -U postgres -A trust >/dev/null
    as_pg "$pg_bin/pg_ctl" -D "$work/pg" -l "$work/pg.log" -w \
        -o "-p $PG_PORT -k $work -c listen_addresses=127.0.0.1" start >/dev/null
}

pg_stop() { as_pg "$pg_bin/pg_ctl" -D "$work/pg" -m fast stop >/dev/null 2>&1 || true; }
