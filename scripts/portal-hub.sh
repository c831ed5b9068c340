#!/usr/bin/env bash
# Starts the portal hub stand-in (stubs/PortalHub) on $HUB_URL (127.0.0.1) unless it answers already.
set -euo pipefail
source "$(dirname "$0")/env.sh"
cd "$ROOT"
curl -sf "$HUB_URL/received/auth" >/dev/null && exit 0
dotnet build -v q -nologo stubs/PortalHub >/dev/null
nohup dotnet stubs/PortalHub/bin/Debug/net10.0/PortalHub.dll --urls "$HUB_URL" --TokensFile "$ROOT/.run/hub-tokens.json" >"$ROOT/.run/portal-hub.log" 2>&1 &
for _ in $(seq 30); do curl -sf "$HUB_URL/received/auth" >/dev/null && exit 0; sleep 1; done
echo "The hub stand-in did not start; see .run/portal-hub.log" >&2; exit 1
