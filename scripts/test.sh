#!/usr/bin/env bash
# Builds Back end and its tests, starts the server (scripts/start.sh), runs every test under Mono
# with xunit's console runner, and stops the server again.
set -euo pipefail
# The tests get a new PostgreSQL cluster of their own.
export BACKEND_PGDATA=/tmp/mes-backend-test-pgdata
. "$(dirname "$0")/settings.sh"
"$ROOT/scripts/stop.sh"
rm -rf "$BACKEND_PGDATA"
tests=$ROOT/tests/PrilaRo.Mes.DBMServer.Tests
dotnet build "$tests/PrilaRo.Mes.DBMServer.Tests.csproj" -nologo -v q
trap '"$ROOT/scripts/stop.sh"' EXIT
NO_BUILD=1 "$ROOT/scripts/start.sh"
status=0
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
    "$tests/bin/Debug/net48/PrilaRo.Mes.DBMServer.Tests.dll" "$@" | tee "$RUN/tests.out" || status=$?
# xunit's summary "Total: T, Errors: E, Failed: F, Skipped: S" as one closing line.
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$RUN/tests.out" |
    while read -r total errors failed skipped; do
        echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
    done
exit "$status"
