#!/usr/bin/env bash
# Stand-in for Microsoft SQL Server, for procesalince only: starts PostgreSQL (a private cluster on
# 127.0.0.1:5433, trust authentication) behind the T-SQL proxy on 127.0.0.1:1433, which the DSN
# LinceSQLServer in odbc.ini points at, and loads the schema. Run it again: it starts what is stopped.
# `bash stubs/start.sh stop` stops both. Then `. stubs/odbc.env` sets ODBCSYSINI and ODBCINI.
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
run=/var/lib/postgresql/procesalince-standin
pgport=5433
port=1433

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
pgbin() { ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -n 1; }

if [ "${1:-}" = stop ]; then
    [ -f "$run/proxy.pid" ] && kill "$(cat "$run/proxy.pid")" 2>/dev/null || true
    rm -f "$run/proxy.pid"
    [ -d "$run/data" ] && su postgres -c "$(pgbin)/pg_ctl -D '$run/data' -m fast stop" >/dev/null 2>&1 || true
    exit 0
fi

missing=""
for p in postgresql odbc-postgresql unixodbc; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
    apt-get update >/dev/null
    DEBIAN_FRONTEND=noninteractive apt-get install -y $missing >/dev/null
fi
bin="$(pgbin)"

if [ ! -f "$run/data/PG_VERSION" ]; then
    mkdir -p "$run/data" && chown -R postgres:postgres "$run"
    su postgres -c "'$bin/initdb' -D '$run/data' -U postgres -A trust" >"$run/initdb.log" 2>&1
fi
if ! su postgres -c "'$bin/pg_ctl' -D '$run/data' status" >/dev/null 2>&1; then
    su postgres -c "'$bin/pg_ctl' -D '$run/data' -l '$run/postgres.log' -w start -o '-p $pgport -c listen_addresses=127.0.0.1 -c unix_socket_directories=$run'" >/dev/null
fi

psql_super() { "$bin/psql" -h 127.0.0.1 -p "$pgport" -U postgres -v ON_ERROR_STOP=1 -q "$@"; }
if [ -z "$(psql_super -tAc "select 1 from pg_database where datname = 'lince'")" ]; then
    psql_super -c "create role linceweb login" 2>/dev/null || true
    psql_super -c "create database lince owner linceweb"
    psql_super -d lince -f "$here/tsql.sql" >/dev/null
fi

if ! listening "$port"; then
    dotnet build "$here/proxy" -c Release -o "$run/proxy" >"$run/proxy-build.log" 2>&1 || { cat "$run/proxy-build.log"; exit 1; }
    setsid dotnet "$run/proxy/proxy.dll" "$port" "$pgport" >"$run/proxy.log" 2>&1 < /dev/null &
    echo $! >"$run/proxy.pid"
    for _ in $(seq 50); do listening "$port" && break; sleep 0.2; done
fi

# the schema, in SQL Server's DDL, goes through the proxy
if [ -z "$(psql_super -d lince -tAc "select to_regclass('tblresumen')")" ]; then
    "$bin/psql" -h 127.0.0.1 -p "$port" -U linceweb -d lince -v ON_ERROR_STOP=1 -q \
        -f "$here/../src/procesalince/lince.sql" >/dev/null
fi
