#!/usr/bin/env bash
# Builds everything and runs all tests against the server stand-in; fails when any step fails.
set -euo pipefail
cd "$(dirname "$0")/.."
for host in demo.app-qa.tenanthub.example dev.plugins.example; do
    grep -q " $host" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done
dotnet build Podium.sln
(cd stubs/PodiumServer && exec dotnet bin/Debug/net8.0/PodiumServer.dll --urls http://127.0.0.1:80) > /tmp/podium-server.log 2>&1 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
for _ in $(seq 30); do curl -sf -o /dev/null http://127.0.0.1/api/checker && break; sleep 1; done
export PODIUM_IDENTITY_TOOLKIT_URL=http://127.0.0.1/identitytoolkit/v3/relyingparty/verifyPassword
dotnet test Podium.sln --no-build
