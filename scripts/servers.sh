#!/usr/bin/env bash
# scripts/servers.sh start|stop
# Serves out/site at http://127.0.0.1:$SITE_PORT/ (default 8080) with fastcgi-mono-server4
# behind nginx, and starts the stand-ins from stubs/: the SQL Server stand-in on 127.0.0.1:$SQL_PORT
# (default 14330) with the member-management schema. Run files and logs go to out/run.
set -uo pipefail
cd "$(dirname "$0")/.."
root=$(pwd)
port=${SITE_PORT:-8080}
sql_port=${SQL_PORT:-14330}
run=$root/out/run
site=$root/out/site

stop() {
    for p in "$run"/*.pid; do
        [ -f "$p" ] || continue
        kill "$(cat "$p" 2>/dev/null)" 2>/dev/null
        rm -f "$p"
    done
    rm -f "$run/fastcgi.sock"
}

start() {
    stop
    mkdir -p "$run"
    sed -e "s#@RUN@#$run#g" -e "s#@SITE@#$site#g" -e "s#@PORT@#$port#g" deploy/nginx.conf > "$run/nginx.conf"
    MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$site"/ /socket=unix:"$run/fastcgi.sock" \
        > "$run/fastcgi.log" 2>&1 &
    echo $! > "$run/fastcgi.pid"
    for _ in $(seq 1 100); do [ -S "$run/fastcgi.sock" ] && break; sleep 0.2; done
    chmod 666 "$run/fastcgi.sock" 2>/dev/null
    nginx -c "$run/nginx.conf" -p "$run" -g 'daemon off;' > "$run/nginx.log" 2>&1 &
    echo $! > "$run/nginx.pid.1"; mv "$run/nginx.pid.1" "$run/nginx-master.pid"
    for _ in $(seq 1 150); do
        curl -s -o /dev/null "http://127.0.0.1:$port/" && break; sleep 0.2
    done
    echo "serving $site at http://127.0.0.1:$port/"
    mono stubs/SqlServer/bin/Debug/SqlServerStandIn.exe "$sql_port" MemberManage.SQLserverDAL/schema.sql \
        > "$run/sqlserver.log" 2>&1 &
    echo $! > "$run/sqlserver.pid"
    for _ in $(seq 1 100); do
        grep -q listening "$run/sqlserver.log" && break
        kill -0 "$(cat "$run/sqlserver.pid")" 2>/dev/null || { cat "$run/sqlserver.log" >&2; break; }
        sleep 0.2
    done
    echo "SQL Server stand-in at 127.0.0.1,$sql_port"
}

case "${1:-}" in
    start) start ;;
    stop) stop ;;
    *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
