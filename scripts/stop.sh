#!/usr/bin/env bash
# Stops what scripts/start.sh started: nginx, fastcgi-mono-server4 and the PostgreSQL cluster.
. "$(dirname "$0")/settings.sh"
[ ! -f "$RUN/nginx.pid" ] || nginx -c "$RUN/nginx.conf" -p "$RUN" -s stop 2>/dev/null
if [ -f "$RUN/fastcgi.pid" ]; then
    pid=$(cat "$RUN/fastcgi.pid")
    kill "$pid" 2>/dev/null
    for _ in $(seq 1 20); do kill -0 "$pid" 2>/dev/null && sleep 0.5; done
    kill -9 "$pid" 2>/dev/null
    rm -f "$RUN/fastcgi.pid"
fi
[ ! -f "$BACKEND_PGDATA/postmaster.pid" ] || as_postgres "$PGBIN/pg_ctl" -D "$BACKEND_PGDATA" -m fast -w stop >/dev/null
exit 0
