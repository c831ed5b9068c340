#!/usr/bin/env bash
# Starts the agent service under mono, after the Samba AD DC and the hub stand-in. When the local
# store holds no entity yet, it stores one with a token from the stand-in and the DC's settings,
# as the configuration utility would.
set -euo pipefail
source "$(dirname "$0")/env.sh"
cd "$ROOT"
bash scripts/samba-dc.sh
bash scripts/portal-hub.sh
dotnet build -v q -nologo EVBENIA.Agent.Service >/dev/null
sqlite3 "$EVBENIA_AGENT_DB" <EVBENIA.Agent.Service/src/EVBENIA/Agent/Shared/SQlite/schema.sql
if [ "$(sqlite3 "$EVBENIA_AGENT_DB" 'SELECT COUNT(*) FROM tblEntity')" = 0 ]; then
  guid=$(cat /proc/sys/kernel/random/uuid)
  token=$(curl -sf "$HUB_URL/token?entityName=Demo&entityGuid=$guid&mediationServer=$(hostname)&isMaster=true")
  sqlite3 "$EVBENIA_AGENT_DB" ".param set @guid '$guid'" ".param set @token '$token'" ".param set @mediator '$(hostname)'" \
    ".param set @password '$SAMBA_ADMIN_PASSWORD'" \
    "INSERT INTO tblEntity (EntityGUID, EntityName, MediationServerName, AuthToken, DomainControllers, Admin, Password, RootOU, SecurityType)
     VALUES (@guid, 'Demo', @mediator, @token, '127.0.0.1', 'CORP\\Administrator', @password, 'DC=corp,DC=example', 'LDAP')"
fi
echo "Entity: $(sqlite3 "$EVBENIA_AGENT_DB" 'SELECT EntityGUID FROM tblEntity ORDER BY Id LIMIT 1'); hub: $HUB_URL"
exec mono EVBENIA.Agent.Service/bin/Debug/net48/EVBENIA.Agent.Service.exe
