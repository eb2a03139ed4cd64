#!/usr/bin/env bash
# Starts, on loopback only, what the tests and the example need, and leaves alone what already runs:
# MariaDB on 127.0.0.1:3306 and PostgreSQL 15 on 127.0.0.1:5432, each with a data directory of its
# own under $BACKEND_SERVERS (default /tmp/backend-servers), a database backend_test and a user
# backend (password backend). The PostgreSQL database also gets stubs/POLARDB/catalog.sql.
set -euo pipefail
here="$(cd "$(dirname "$0")/.." && pwd)"
dir="${BACKEND_SERVERS:-/tmp/backend-servers}"
mkdir -p "$dir"
chmod 755 "$dir"

# MariaDB
if ! mariadb-admin --protocol=tcp -h127.0.0.1 -P3306 -ubackend -pbackend ping >/dev/null 2>&1; then
  my="$dir/mariadb"
  if ! mariadb-admin --protocol=tcp -h127.0.0.1 -P3306 ping >/dev/null 2>&1; then
    if [ ! -d "$my/mysql" ]; then
      mkdir -p "$my"
      mariadb-install-db --user=root --datadir="$my" --auth-root-authentication-method=normal >"$dir/mariadb-install.log" 2>&1
    fi
    mariadbd --user=root --datadir="$my" --socket="$my/sock" --port=3306 --bind-address=127.0.0.1 >"$dir/mariadb.log" 2>&1 &
    for _ in $(seq 60); do
      mariadb-admin --socket="$my/sock" -uroot ping >/dev/null 2>&1 && break
      sleep 1
    done
  fi
  sock="$my/sock"; [ -S "$sock" ] || sock=/run/mysqld/mysqld.sock
  mariadb --socket="$sock" -uroot <<'SQL'
CREATE DATABASE IF NOT EXISTS backend_test;
CREATE USER IF NOT EXISTS 'backend'@'127.0.0.1' IDENTIFIED BY 'backend';
CREATE USER IF NOT EXISTS 'backend'@'localhost' IDENTIFIED BY 'backend';
GRANT ALL ON backend_test.* TO 'backend'@'127.0.0.1';
GRANT ALL ON backend_test.* TO 'backend'@'localhost';
SQL
fi

# PostgreSQL 15
pgbin=/usr/lib/postgresql/15/bin
if ! "$pgbin/pg_isready" -q -h 127.0.0.1 -p 5432; then
  pg="$dir/postgres"
  if [ ! -f "$pg/PG_VERSION" ]; then
    mkdir -p "$pg"; chown postgres "$pg"
    runuser -u postgres -- "$pgbin/initdb" -D "$pg" -A trust -U postgres >"$dir/initdb.log" 2>&1
  fi
  runuser -u postgres -- "$pgbin/pg_ctl" -D "$pg" -o "-p 5432 -k $pg -c listen_addresses=127.0.0.1" -l "$pg/log" -w start >/dev/null
fi
psql() { runuser -u postgres -- "$pgbin/psql" -h 127.0.0.1 -p 5432 -U postgres -v ON_ERROR_STOP=1 -q "$@"; }
if ! psql -d backend_test -c "select 1" >/dev/null 2>&1; then
  psql -d postgres -c "CREATE DATABASE backend_test"
  psql -d postgres -c "DO \$\$BEGIN IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = 'backend') THEN CREATE ROLE backend LOGIN PASSWORD 'backend'; END IF; END\$\$"
  psql -d backend_test -c "ALTER SCHEMA public OWNER TO backend"
  psql -d backend_test -U backend < "$here/stubs/POLARDB/catalog.sql"
fi
echo "servers ready: MariaDB 127.0.0.1:3306, PostgreSQL 127.0.0.1:5432 (database backend_test, user backend)"
