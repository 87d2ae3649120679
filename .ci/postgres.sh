#!/usr/bin/env bash
# Installs and starts a PostgreSQL server on 127.0.0.1:5432 with a user and database for the tests,
# then prints the connection string the tests read from ERC_TEST_PG. Safe to run again.
set -euo pipefail

PG_USER=erc_test
PG_PASSWORD=erc_test
PG_DB=erc_test
PG_PORT=5432

if ! command -v pg_lsclusters >/dev/null 2>&1 || [ -z "$(pg_lsclusters -h 2>/dev/null)" ]; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update
    apt-get install -y postgresql
fi
if [ -z "$(pg_lsclusters -h)" ]; then
    pg_createcluster "$(ls /usr/lib/postgresql | sort -V | tail -n 1)" main
fi

read -r version cluster port status _ < <(pg_lsclusters -h | head -n 1)
if [ "$port" != "$PG_PORT" ]; then
    pg_conftool "$version" "$cluster" set port "$PG_PORT"
fi
if [ "$status" != online ]; then
    pg_ctlcluster "$version" "$cluster" start
elif [ "$port" != "$PG_PORT" ]; then
    pg_ctlcluster "$version" "$cluster" restart
fi

for _ in $(seq 1 30); do
    pg_isready -q -h 127.0.0.1 -p "$PG_PORT" && break
    sleep 1
done

cd /tmp
su postgres -c "psql -v ON_ERROR_STOP=1 -q -p $PG_PORT" <<SQL
SELECT 'CREATE ROLE $PG_USER LOGIN' WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = '$PG_USER')\gexec
ALTER ROLE $PG_USER PASSWORD '$PG_PASSWORD';
SELECT 'CREATE DATABASE $PG_DB OWNER $PG_USER' WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = '$PG_DB')\gexec
SQL

echo "Host=127.0.0.1;Port=$PG_PORT;Username=$PG_USER;Password=$PG_PASSWORD;Database=$PG_DB"
