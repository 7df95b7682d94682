#!/bin/bash
# Builds ElviTro and starts it with what it needs: the TLS certificate in CFG/ and a MariaDB with the
# schema (when none answers on the port of CFG/ExpertsServer.ini, a local one keeps its data in DATA/mariadb).
set -euo pipefail
cd "$(dirname "$0")"

dotnet build ElviTro.csproj

if [ ! -f CFG/ElviTro.pfx ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -keyout CFG/ElviTro.key -out CFG/ElviTro.crt -days 3650 -subj "/CN=localhost"
  openssl pkcs12 -export -legacy -out CFG/ElviTro.pfx -inkey CFG/ElviTro.key -in CFG/ElviTro.crt -passout pass:elvitro
fi

ini() { sed -n "s/^$1=//p" CFG/ExpertsServer.ini | tr -d '\r'; }
port=$(ini DBServerPort); db=$(ini DBName); user=$(ini DBUserName); password=$(ini DBUserPassword)
if ! (exec 3<>/dev/tcp/127.0.0.1/"$port") 2>/dev/null; then
  data=DATA/mariadb
  fresh=0
  if [ ! -d "$data/data" ]; then
    mkdir -p "$data"
    mariadb-install-db --no-defaults --datadir="$PWD/$data/data" --auth-root-authentication-method=normal --skip-test-db --user=root >/dev/null
    fresh=1
  fi
  mariadbd --no-defaults --datadir="$PWD/$data/data" --socket="$PWD/$data/sock" --port="$port" --bind-address=127.0.0.1 --user=root >"$data/mariadb.log" 2>&1 &
  for _ in $(seq 100); do [ -S "$data/sock" ] && break; sleep 0.2; done
  if [ $fresh = 1 ]; then
    mariadb --no-defaults -uroot --socket="$PWD/$data/sock" -e "CREATE DATABASE $db CHARACTER SET utf8mb4;
      CREATE USER '$user'@'127.0.0.1' IDENTIFIED BY '$password'; GRANT ALL ON $db.* TO '$user'@'127.0.0.1';"
    mariadb --no-defaults -uroot --socket="$PWD/$data/sock" "$db" < CFG/ElviTro.sql
  fi
fi

exec mono bin/ElviTro.exe
