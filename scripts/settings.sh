# Settings of the scripts, sourced by start.sh, stop.sh and test.sh. Each BACKEND_* may be set in
# the environment; the PostgreSQL port is the one in src/Web.config's connection strings.
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
export BACKEND_PORT=${BACKEND_PORT:-8080}
BACKEND_FASTCGI_PORT=${BACKEND_FASTCGI_PORT:-9000}
BACKEND_PG_PORT=$(sed -n 's/.*Port=\([0-9]*\);.*/\1/p' "$ROOT/src/Web.config" | head -n 1)
BACKEND_PGDATA=${BACKEND_PGDATA:-/tmp/mes-backend-pgdata-$BACKEND_PG_PORT}
RUN=$ROOT/.run
PGBIN=/usr/lib/postgresql/15/bin

# PostgreSQL refuses to run as root: then the cluster belongs to the postgres user.
as_postgres() {
    if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi
}
