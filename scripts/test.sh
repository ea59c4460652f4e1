#!/usr/bin/env bash
# Builds and runs every test: starts MariaDB and Redis (installing them when absent), then
# `dotnet test`, whose server tests start the real program on free ports.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/services.sh
out=$(mktemp)
rc=0
dotnet test Server.slnx -c Release --logger "console;verbosity=normal" "$@" 2>&1 | tee "$out" || rc=$?
passed=$(grep -E '^\s+Passed: [0-9]+' "$out" | tail -1 | grep -oE '[0-9]+' || echo 0)
failed=$(grep -E '^\s+Failed: [0-9]+' "$out" | tail -1 | grep -oE '[0-9]+' || echo 0)
# Failed tests again at the end, with their first lines of error, so a short log still names them.
grep -E -A8 '^\s+Failed [A-Za-z]' "$out" || true
rm -f "$out"
echo "tests: $passed passed, $failed failed"
exit $rc
