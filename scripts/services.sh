#!/usr/bin/env bash
# Installs (when absent) and starts MariaDB and Redis on loopback, then creates the game's
# database and user. Safe to run again: running servers are left as they are.
#   DB_PORT (3306), DB_NAME (gameserver), DB_USER (game), DB_PASSWORD (gamepass), REDIS_PORT (6379)
#   SERVICES_DIR (/tmp/gameserver-services): data directories and logs
set -euo pipefail
DB_PORT=${DB_PORT:-3306}; DB_NAME=${DB_NAME:-gameserver}; DB_USER=${DB_USER:-game}; DB_PASSWORD=${DB_PASSWORD:-gamepass}
REDIS_PORT=${REDIS_PORT:-6379}; DIR=${SERVICES_DIR:-/tmp/gameserver-services}
mkdir -p "$DIR"

if ! command -v mariadbd >/dev/null || ! command -v redis-server >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server redis-server >/dev/null
fi

if ! redis-cli -p "$REDIS_PORT" ping >/dev/null 2>&1; then
  redis-server --port "$REDIS_PORT" --bind 127.0.0.1 --save '' --appendonly no --daemonize yes \
    --logfile "$DIR/redis.log" --dir "$DIR"
fi

SOCK="$DIR/mysql.sock"
if ! mariadb-admin --protocol=tcp -h127.0.0.1 -P"$DB_PORT" -uroot ping >/dev/null 2>&1 \
   && ! mariadb-admin -S "$SOCK" -uroot ping >/dev/null 2>&1; then
  if [ ! -d "$DIR/mysql/mysql" ]; then
    mariadb-install-db --user=root --datadir="$DIR/mysql" --auth-root-authentication-method=normal >"$DIR/install.log" 2>&1
  fi
  (mariadbd --user=root --datadir="$DIR/mysql" --socket="$SOCK" --port="$DB_PORT" --bind-address=127.0.0.1 \
     --pid-file="$DIR/mysql.pid" >"$DIR/mariadb.log" 2>&1 &)
fi
for _ in $(seq 1 60); do
  mariadb-admin -S "$SOCK" -uroot ping >/dev/null 2>&1 && break
  mariadb-admin --protocol=tcp -h127.0.0.1 -P"$DB_PORT" -uroot ping >/dev/null 2>&1 && break
  sleep 0.5
done
for _ in $(seq 1 20); do redis-cli -p "$REDIS_PORT" ping >/dev/null 2>&1 && break; sleep 0.25; done

ROOT=(mariadb -uroot -S "$SOCK")
"${ROOT[@]}" -e 'select 1' >/dev/null 2>&1 || ROOT=(mariadb -uroot --protocol=tcp -h127.0.0.1 -P"$DB_PORT")
# The game user may create databases too, so that each test run can use one of its own.
"${ROOT[@]}" <<SQL
CREATE DATABASE IF NOT EXISTS \`$DB_NAME\`;
CREATE USER IF NOT EXISTS '$DB_USER'@'127.0.0.1' IDENTIFIED BY '$DB_PASSWORD';
CREATE USER IF NOT EXISTS '$DB_USER'@'localhost' IDENTIFIED BY '$DB_PASSWORD';
GRANT ALL PRIVILEGES ON *.* TO '$DB_USER'@'127.0.0.1';
GRANT ALL PRIVILEGES ON *.* TO '$DB_USER'@'localhost';
FLUSH PRIVILEGES;
SQL
echo "MariaDB on 127.0.0.1:$DB_PORT ($DB_NAME, user $DB_USER), Redis on 127.0.0.1:$REDIS_PORT"
