#!/usr/bin/env bash
# Starts Back end on http://127.0.0.1:$BACKEND_PORT/ (default 8080): builds it (unless NO_BUILD=1),
# starts a PostgreSQL cluster of its own and loads DataModel/schema.sql, then fastcgi-mono-server4
# on src/ and nginx in front of it. scripts/stop.sh stops all three.
set -euo pipefail
. "$(dirname "$0")/settings.sh"
[ "${NO_BUILD:-0}" = 1 ] || dotnet build "$ROOT/src/PrilaRo.Mes.DBMServer.csproj" -nologo -v q
mkdir -p "$RUN" "$ROOT/src/App_Data/Backup"

if [ ! -f "$BACKEND_PGDATA/PG_VERSION" ]; then
    mkdir -p "$BACKEND_PGDATA"
    [ "$(id -u)" != 0 ] || chown postgres "$BACKEND_PGDATA"
    as_postgres "$PGBIN/initdb" -D "$BACKEND_PGDATA" -U postgres --auth=trust -E UTF8 >/dev/null
fi
as_postgres "$PGBIN/pg_ctl" -D "$BACKEND_PGDATA" -l "$BACKEND_PGDATA/server.log" -w \
    -o "-h 127.0.0.1 -p $BACKEND_PG_PORT -k $BACKEND_PGDATA" start >/dev/null
psql_mes() { PGOPTIONS="-c client_min_messages=warning" psql -h 127.0.0.1 -p "$BACKEND_PG_PORT" -U postgres -v ON_ERROR_STOP=1 -q "$@"; }
psql_mes -d postgres -tAc "SELECT 1 FROM pg_database WHERE datname = 'mes'" | grep -q 1 \
    || psql_mes -d postgres -c "CREATE DATABASE mes"
psql_mes -d mes -f "$ROOT/DataModel/schema.sql"

# The server runs in src/, with the cmd.exe stand-in on its PATH; the expdp stand-in writes its
# dumps to DUMP_DIR, the folder of Web.config's OracleBackupFolder.
(cd "$ROOT/src" && PATH="$ROOT/stubs/bin:$PATH" DUMP_DIR="$ROOT/src/App_Data/Backup" \
    PGHOST=127.0.0.1 PGPORT="$BACKEND_PG_PORT" PGUSER=postgres PGDATABASE=mes \
    exec nohup fastcgi-mono-server4 /applications=/:"$ROOT/src" /socket=tcp:127.0.0.1:"$BACKEND_FASTCGI_PORT" \
    /logfile="$RUN/fastcgi.log" >"$RUN/fastcgi.out" 2>&1) &
echo $! >"$RUN/fastcgi.pid"

mkdir -p "$RUN/nginx"
cat >"$RUN/nginx.conf" <<CONF
user $(id -un);
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
    access_log $RUN/nginx-access.log;
    client_body_temp_path $RUN/nginx/body;
    fastcgi_temp_path $RUN/nginx/fastcgi;
    proxy_temp_path $RUN/nginx/proxy;
    uwsgi_temp_path $RUN/nginx/uwsgi;
    scgi_temp_path $RUN/nginx/scgi;
    client_max_body_size 100m;
    server {
        listen 127.0.0.1:$BACKEND_PORT;
        root $ROOT/src;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$BACKEND_FASTCGI_PORT;
        }
    }
}
CONF
nginx -c "$RUN/nginx.conf" -p "$RUN" 2>/dev/null

# The first request starts the application.
for _ in $(seq 1 120); do
    if curl -sf -o /dev/null "http://127.0.0.1:$BACKEND_PORT/Services/PPEntitiesDataService.svc/\$metadata"; then
        echo "Back end is running on http://127.0.0.1:$BACKEND_PORT/"
        exit 0
    fi
    sleep 1
done
echo "Back end did not answer; see $RUN/fastcgi.out and $RUN/fastcgi.log" >&2
exit 1
