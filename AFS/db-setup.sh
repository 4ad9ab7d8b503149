#!/usr/bin/env bash
# Starts PostgreSQL if it is not running and creates the AFS role and database (afs/afs, as DbConf.ini says)
# with the schema. Safe to run again.
set -e
here=$(cd "$(dirname "$0")" && pwd)
if ! pg_isready -q -h 127.0.0.1; then
  pg_ctlcluster "$(ls /usr/lib/postgresql | sort -n | tail -1)" main start
  for i in $(seq 30); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done
fi
as_postgres() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -qAt "$@"; }
[ "$(as_postgres -c "SELECT 1 FROM pg_roles WHERE rolname='afs'")" = 1 ] || as_postgres -c "CREATE ROLE afs LOGIN PASSWORD 'afs'"
[ "$(as_postgres -c "SELECT 1 FROM pg_database WHERE datname='afs'")" = 1 ] || as_postgres -c "CREATE DATABASE afs OWNER afs"
PGOPTIONS=--client-min-messages=warning PGPASSWORD=afs psql -h 127.0.0.1 -U afs -d afs -v ON_ERROR_STOP=1 -q -f "$here/schema.sql"
