#!/usr/bin/env bash
# Starts the back end on this machine: Azurite blob storage and the sign-in stand-in on 127.0.0.1,
# then the program (the Service Fabric stand-in running the service manager, the GC manager and the
# scheduled-service actors and listening services, and the Web Manager API on http://127.0.0.1:5080).
# Ctrl+C stops all.
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
cd "$root"
[ -x node_modules/.bin/azurite-blob ] || npm ci --no-audit --no-fund
dotnet build SolviLix.Platform.Backend.slnx -nologo -v q
out="$root/src/SolviLix.Platform.SF.Services/bin/Debug/net10.0"
trap 'kill $(jobs -p) 2>/dev/null; sleep 1; kill -9 $(jobs -p) 2>/dev/null || true' EXIT
mkdir -p .azurite
node_modules/.bin/azurite-blob --blobHost 127.0.0.1 --blobPort 10000 --location .azurite --silent --skipApiVersionCheck &
cd "$out"
dotnet "$root/stubs/SignIn/bin/Debug/net10.0/SolviLix.Platform.SignIn.dll" --urls http://127.0.0.1:5090 &
DOTNET_ENVIRONMENT=Development dotnet SolviLix.Platform.SF.Services.dll
