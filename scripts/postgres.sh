#!/usr/bin/env bash
# Starts (or reuses) a PostgreSQL cluster on 127.0.0.1:$PGPORT (default 5433, data in /tmp/evbenia-pg),
# creates database "integrations" and loads Integrations/src/EVBENIA/Data/schema.sql (idempotent).
# Needs Debian's postgresql package; run as root. Prints the connection string.
set -euo pipefail
SCHEMA=$(cd "$(dirname "$0")/.." && pwd)/Integrations/src/EVBENIA/Data/schema.sql
PORT=${PGPORT:-5433}
DIR=${PGDIR:-/tmp/evbenia-pg}
BIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)
cd /tmp
pg() { runuser -u postgres -- "$@"; }
if ! pg "$BIN/pg_isready" -q -h 127.0.0.1 -p "$PORT"; then
  if [ ! -f "$DIR/PG_VERSION" ]; then
    mkdir -p "$DIR" && chown postgres: "$DIR" && chmod 700 "$DIR"
    pg "$BIN/initdb" -D "$DIR" -U postgres --auth=trust >/dev/null
  fi
  pg "$BIN/pg_ctl" -D "$DIR" -l "$DIR/server.log" -w -o "-h 127.0.0.1 -p $PORT -k /tmp" start >/dev/null
fi
psql=(pg psql -h 127.0.0.1 -p "$PORT" -U postgres -v ON_ERROR_STOP=1 -qtA)
"${psql[@]}" -c "select 1 from pg_database where datname = 'integrations'" | grep -q 1 \
  || "${psql[@]}" -c "create database integrations"
"${psql[@]}" -d integrations < "$SCHEMA"
echo "Host=127.0.0.1;Port=$PORT;Database=integrations;Username=postgres"
