#!/usr/bin/env bash
# Installs what is missing (Mono, MariaDB), starts the private MariaDB on 127.0.0.1:3307 when it isn't running,
# and loads db/schema.sql into the database POS.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
data=${POS_DB_DIR:-/tmp/pos-mariadb}
sock="$data/mysqld.sock"
if ! command -v mono >/dev/null || ! command -v mariadbd >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete mariadb-server
fi
if ! mariadb-admin --socket="$sock" -uroot ping >/dev/null 2>&1; then
  if [ ! -d "$data/mysql" ]; then
    mkdir -p "$data"
    mariadb-install-db --user=root --auth-root-authentication-method=normal --datadir="$data" >/dev/null
  fi
  setsid mariadbd --user=root --datadir="$data" --socket="$sock" --bind-address=127.0.0.1 --port=3307 \
    >"$data.log" 2>&1 </dev/null &
  for _ in $(seq 60); do
    mariadb-admin --socket="$sock" -uroot ping >/dev/null 2>&1 && break
    sleep 1
  done
fi
mariadb --socket="$sock" -uroot -e "CREATE DATABASE IF NOT EXISTS POS CHARACTER SET utf8mb4"
mariadb --socket="$sock" -uroot POS <"$here/schema.sql"
