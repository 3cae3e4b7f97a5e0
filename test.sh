#!/usr/bin/env bash
# Installs what the tests need (the stand-ins' npm packages and the NuGet packages), starts the
# stand-ins in stubs/ on loopback ports, builds the solution and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
for stub in stubs/*/; do
    [ -f "$stub/package-lock.json" ] && npm ci --ignore-scripts --no-audit --no-fund --prefix "$stub" >/dev/null
done

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
start() { # stub folder, port variable, port
    env "$2=$3" node "stubs/$1/server.mjs" >/dev/null 2>&1 &
    pids+=($!)
    for _ in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$3") 2>/dev/null && return; sleep 0.2; done
    echo "stubs/$1 did not start" >&2; exit 1
}
start mongod MONGOD_PORT 27181
start elasticsearch ELASTIC_PORT 9281
start storage STORAGE_PORT 9481
export TORROZO_MONGO_URL="mongodb://127.0.0.1:27181/?directConnection=true"
export TORROZO_ELASTIC_URL="http://127.0.0.1:9281"
export TORROZO_STORAGE_URL="http://127.0.0.1:9481"

dotnet build TorroZo.Data.Repositories.slnx
dotnet test TorroZo.Data.Repositories.slnx --no-build
