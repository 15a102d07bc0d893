#!/usr/bin/env bash
# Starts this machine's PostgreSQL 15 (cluster "15 main") and gives the tests and the example their
# login and database. Safe to run twice.
set -euo pipefail
if [ ! -x /usr/lib/postgresql/15/bin/postgres ]; then
    apt-get update -qq && apt-get install -y -qq postgresql
fi
pg_lsclusters -h | grep -q '^15 *main' || pg_createcluster 15 main
pg_ctlcluster 15 main status >/dev/null || pg_ctlcluster 15 main start
sql() { su postgres -c "psql -tAc \"$1\""; }
[ "$(sql "SELECT 1 FROM pg_roles WHERE rolname = 'fake'")" = 1 ] || sql "CREATE ROLE fake LOGIN PASSWORD 'fake'"
[ "$(sql "SELECT 1 FROM pg_database WHERE datname = 'fake_messaging'")" = 1 ] || sql "CREATE DATABASE fake_messaging OWNER fake"
