#!/usr/bin/env bash
# Builds the solution and runs its tests against a fresh Azurite blob server on 127.0.0.1:10000.
set -euo pipefail
cd "$(dirname "$0")"
[ -x node_modules/.bin/azurite-blob ] || npm ci --no-audit --no-fund
data="$(mktemp -d)"
node_modules/.bin/azurite-blob --blobHost 127.0.0.1 --blobPort 10000 --location "$data" --silent --skipApiVersionCheck &
azurite=$!
trap 'kill $azurite 2>/dev/null; sleep 1; kill -9 $azurite 2>/dev/null; rm -rf "$data"' EXIT
for _ in $(seq 1 60); do (echo > /dev/tcp/127.0.0.1/10000) 2>/dev/null && break; sleep 1; done
dotnet test SolviLix.Platform.Backend.slnx
