#!/usr/bin/env bash
# Starts the configuration utility under mono, after the Samba AD DC and the hub stand-in; without
# a display it starts Xvfb on :99 for it. A token for it: curl "$HUB_URL/token?entityName=..&entityGuid=..&mediationServer=.."
set -euo pipefail
source "$(dirname "$0")/env.sh"
cd "$ROOT"
bash scripts/samba-dc.sh
bash scripts/portal-hub.sh
dotnet build -v q -nologo EVBENIA.Agent.Configuration >/dev/null
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:99
  [ -e /tmp/.X11-unix/X99 ] || { nohup Xvfb :99 >"$ROOT/.run/xvfb.log" 2>&1 & sleep 1; }
fi
exec mono EVBENIA.Agent.Configuration/bin/Debug/net48/EVBENIA.Agent.Configuration.exe
