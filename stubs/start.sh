#!/usr/bin/env bash
# Starts the stand-ins that the shop client talks to and prints the settings that point it at them:
# PostgreSQL with the POS database (schema.sql) behind the SQL Server stand-in (SqlServer/), and the
# shop web service stand-in (WeiShopServer/) with its data folder. --fresh makes the database anew.
# Ports and folder: SQL_PORT (14330), WEB_PORT (18080), WEISHOP_DATA (stubs/WeiShopServer/data).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
SQL_PORT=${SQL_PORT:-14330}
WEB_PORT=${WEB_PORT:-18080}
WEISHOP_DATA=${WEISHOP_DATA:-$here/WeiShopServer/data}
run=$here/.run
mkdir -p "$run" "$WEISHOP_DATA"

version=$(ls /etc/postgresql | sort -n | tail -n 1)
if ! pg_ctlcluster "$version" main status >/dev/null 2>&1; then
  # a socket lock left by a killed server may name a PID that another process has now
  rm -f /var/run/postgresql/.s.PGSQL.*.lock
  pg_ctlcluster "$version" main start
fi
until su postgres -c "psql -qAtc 'select 1'" >/dev/null 2>&1; do sleep 1; done
su postgres -c "psql -qc \"ALTER USER postgres PASSWORD 'postgres'\""
if [[ ${1:-} == --fresh ]]; then
  su postgres -c "psql -qc 'DROP DATABASE IF EXISTS \"ELRERIX7_01\" WITH (FORCE)'"
fi
if [[ -z $(su postgres -c "psql -qAtc \"select 1 from pg_database where datname = 'ELRERIX7_01'\"") ]]; then
  su postgres -c "psql -qc 'CREATE DATABASE \"ELRERIX7_01\"'"
  su postgres -c "psql -q -v ON_ERROR_STOP=1 -d ELRERIX7_01 -f -" < "$here/SqlServer/schema.sql"
  su postgres -c "psql -qc 'ALTER DATABASE \"ELRERIX7_01\" SET search_path = dbo, public'"
fi
[[ -f $WEISHOP_DATA/merchant.json ]] || echo '{"company": "C001", "password": "123456"}' > "$WEISHOP_DATA/merchant.json"

for stub in SqlServer WeiShopServer; do
  [[ -f $run/$stub.pid ]] && kill "$(cat "$run/$stub.pid")" 2>/dev/null || true
  dotnet build -v q -nologo -o "$run/$stub" "$here/$stub" >/dev/null
done
nohup dotnet "$run/SqlServer/SqlServer.dll" "$SQL_PORT" "Host=127.0.0.1;Username=postgres;Password=postgres" > "$run/SqlServer.log" 2>&1 &
echo $! > "$run/SqlServer.pid"
nohup dotnet "$run/WeiShopServer/WeiShopServer.dll" "$WEB_PORT" "$WEISHOP_DATA" > "$run/WeiShopServer.log" 2>&1 &
echo $! > "$run/WeiShopServer.pid"
for port in "$SQL_PORT" "$WEB_PORT"; do
  for _ in $(seq 60); do (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.5; done
done

echo "数据库服务器 (database server): 127.0.0.1,$SQL_PORT  数据库 ELRERIX7_01"
echo "域名 (domain): 127.0.0.1:$WEB_PORT  商户 $(cat "$WEISHOP_DATA/merchant.json")"
echo "web stand-in data and calls.log: $WEISHOP_DATA"
