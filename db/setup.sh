#!/usr/bin/env bash
# Starts the local PostgreSQL 15 cluster (creating it when there is none), creates the project's
# role and database when missing and loads schema.sql. Safe to run twice.
# Connection string afterwards: Host=localhost;Username=bbt;Password=bbt;Database=bbt
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
db=${BBT_DB_NAME:-bbt}
user=${BBT_DB_USER:-bbt}
password=${BBT_DB_PASSWORD:-bbt}

pg_lsclusters -h | grep -q '^15 \+main ' || pg_createcluster 15 main
# Only a server that answers counts as up. A cluster that was just killed can still report itself
# as running, or hold its lock for a moment, so the restart is tried again until it answers.
for _ in $(seq 30); do pg_isready -q && break; pg_ctlcluster 15 main restart || sleep 1; done

as_postgres() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -qtA "$@"; }
[ "$(as_postgres -c "SELECT 1 FROM pg_roles WHERE rolname = '$user'")" = 1 ] \
  || as_postgres -c "CREATE ROLE \"$user\" LOGIN PASSWORD '$password'"
[ "$(as_postgres -c "SELECT 1 FROM pg_database WHERE datname = '$db'")" = 1 ] \
  || as_postgres -c "CREATE DATABASE \"$db\" OWNER \"$user\""

PGPASSWORD=$password psql -h localhost -U "$user" -d "$db" -v ON_ERROR_STOP=1 -q -f "$here/schema.sql"
