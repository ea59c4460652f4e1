#!/usr/bin/env bash
# Builds and runs every test: starts MariaDB and Redis (installing them when absent), then
# `dotnet test`, whose server tests start the real program on free ports.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/services.sh
dotnet test Server.slnx -c Release --logger "console;verbosity=normal" "$@"
