#!/usr/bin/env bash
# Stops what scripts/start.sh started.
root=$(cd "$(dirname "$0")/.." && pwd)
[ -f "$root/.run/pids" ] || exit 0
while read -r pid; do
    pkill -P "$pid" 2>/dev/null
    kill "$pid" 2>/dev/null
done < "$root/.run/pids"
rm -f "$root/.run/pids"
