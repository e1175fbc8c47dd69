#!/usr/bin/env bash
# Starts the stand-ins: PostgreSQL 15 on 127.0.0.1:55432 (user postgres, trust) with the databases
# agas and egas freshly loaded from db/ and stubs/. Safe to run again: it reloads both databases.
set -euo pipefail

here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
root="$(dirname "$here")"
PGPORT_KTM=55432
PGDATA_KTM="${KTM_PGDATA:-/var/tmp/ktm-pgdata}"
PGLOG_KTM="$PGDATA_KTM.log"

# initdb, pg_ctl and postgres refuse root: run them as user postgres when we are root.
as_pg() {
    if [ "$(id -u)" -eq 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi
}

if [ ! -s "$PGDATA_KTM/PG_VERSION" ]; then
    mkdir -p "$PGDATA_KTM"
    touch "$PGLOG_KTM"
    if [ "$(id -u)" -eq 0 ]; then chown postgres: "$PGDATA_KTM" "$PGLOG_KTM"; fi
    chmod 700 "$PGDATA_KTM"
    as_pg initdb -D "$PGDATA_KTM" -U postgres --auth=trust -E UTF8 --no-locale >/dev/null
    cat >>"$PGDATA_KTM/postgresql.conf" <<CONF
port = $PGPORT_KTM
listen_addresses = '127.0.0.1'
unix_socket_directories = '/tmp'
CONF
fi

if ! as_pg pg_ctl -D "$PGDATA_KTM" status >/dev/null 2>&1; then
    as_pg pg_ctl -D "$PGDATA_KTM" -l "$PGLOG_KTM" -w -t 60 start >/dev/null
fi
for _ in $(seq 1 60); do
    pg_isready -q -h 127.0.0.1 -p "$PGPORT_KTM" -U postgres && break
    sleep 1
done
pg_isready -q -h 127.0.0.1 -p "$PGPORT_KTM" -U postgres

run_psql() { PGOPTIONS="-c client_min_messages=warning" psql -h 127.0.0.1 -p "$PGPORT_KTM" -U postgres -v ON_ERROR_STOP=1 -q -X "$@"; }

run_psql -d postgres \
    -c "DROP DATABASE IF EXISTS agas WITH (FORCE)" -c "DROP DATABASE IF EXISTS egas WITH (FORCE)" \
    -c "CREATE DATABASE agas" -c "CREATE DATABASE egas" \
    -c "ALTER DATABASE agas SET search_path = dbo" -c "ALTER DATABASE egas SET search_path = chxd, md"
run_psql -d agas -f "$root/db/agas.sql" -f "$here/tsql.sql"
run_psql -d egas -f "$root/db/egas.sql" -f "$here/tsql.sql" -f "$here/standin.sql"
run_psql -d postgres -f "$here/station.sql"
echo "PostgreSQL stand-in ready: psql -h 127.0.0.1 -p $PGPORT_KTM -U postgres -d agas (or egas)"

# === Stand-in HTTP servers (stubs/Servers) start here ===
# Builds them, stops an older instance (its pid file, else whatever listens on 18080) and starts them in
# the background, recording into stubs/Servers/records; waits until they answer.
SERVERS_PID=/var/tmp/ktm-servers.pid
SERVERS_LOG=/var/tmp/ktm-servers.log
dotnet build "$here/Servers/Servers.csproj" -nologo -v q -clp:NoSummary
old="$(cat "$SERVERS_PID" 2>/dev/null || true)"
if [ -n "$old" ] && grep -qs Servers.exe "/proc/$old/cmdline"; then kill "$old"; fi
for _ in $(seq 1 20); do
    old="$(ss -Hltnp 'sport = :18080' | grep -o 'pid=[0-9]*' | head -1 | cut -d= -f2 || true)"
    [ -z "$old" ] && break
    kill "$old" 2>/dev/null || true
    sleep 0.5
done
setsid nohup mono "$here/Servers/bin/Debug/net48/Servers.exe" "$here/Servers/records" >"$SERVERS_LOG" 2>&1 </dev/null &
echo $! >"$SERVERS_PID"
for _ in $(seq 1 60); do
    curl -s -o /dev/null http://127.0.0.1:18080/ && break
    sleep 0.5
done
curl -s -o /dev/null http://127.0.0.1:18080/
echo "Stand-in servers ready: http://127.0.0.1:18080 (log $SERVERS_LOG)"
