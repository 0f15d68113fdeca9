#!/usr/bin/env bash
# Builds, starts everything the tests need (scripts/start.sh), runs the tests over HTTP, and stops it all.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
trap '"$root/scripts/stop.sh"' EXIT
"$root/scripts/start.sh" --background
dotnet test "$root/tests/Tests.csproj" -nologo -v q --logger "console;verbosity=normal"
