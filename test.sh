#!/usr/bin/env bash
# Installs what the tests need (the stand-ins' npm packages and the NuGet packages), builds the
# solution and runs the tests. The tests start the stand-ins in stubs/ themselves.
set -euo pipefail
cd "$(dirname "$0")"
for stub in stubs/*/; do
    [ -f "$stub/package-lock.json" ] && npm ci --ignore-scripts --no-audit --no-fund --prefix "$stub" >/dev/null
done
dotnet build TorroZo.Data.Repositories.slnx
dotnet test TorroZo.Data.Repositories.slnx --no-build
