# Sourced by the other scripts: the settings the agent and the utility share, and the agent's
# install key in mono's registry (HKLM\SOFTWARE\EVBENIA Portal\Agent), written as an installer would.
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
export MONO_REGISTRY_PATH=${MONO_REGISTRY_PATH:-$ROOT/.run/registry}
export EVBENIA_AGENT_DB=${EVBENIA_AGENT_DB:-$ROOT/.run/agent.db}
export HUB_URL=${HUB_URL:-http://127.0.0.1:5080}
export SAMBA_ADMIN_PASSWORD=${SAMBA_ADMIN_PASSWORD:-Passw0rd!Admin}
KEY="$MONO_REGISTRY_PATH/LocalMachine/software/evbenia portal/agent"
mkdir -p "$KEY"
cat >"$KEY/values.xml" <<XML
<values>
<value name="InstallPath" type="string">$ROOT/EVBENIA.Agent.Configuration</value>
<value name="AppVersion" type="string">1.0.0</value>
<value name="ReleaseDate" type="string">2026-12-14</value>
</values>
XML
