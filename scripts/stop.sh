#!/usr/bin/env bash
# Stops what scripts/start.sh started (by the process ids it kept in RUN_DIR).
cd "$(dirname "$0")/.."
run=${RUN_DIR:-.run}
for pidfile in "$run"/*.pid; do
    [ -f "$pidfile" ] || continue
    kill "$(cat "$pidfile")" 2>/dev/null
    rm -f "$pidfile"
done
exit 0
