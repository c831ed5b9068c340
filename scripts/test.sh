#!/usr/bin/env bash
# Installs what the project needs (Debian packages; NuGet packages come with the build), starts the
# Samba AD DC and PostgreSQL, builds everything and runs every test project.
set -euo pipefail
cd "$(dirname "$0")/.."
apt-get update -qq
DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends mono-complete samba-ad-dc samba \
  samba-ad-provision ldap-utils winbind krb5-user postgresql xvfb xauth sqlite3 curl >/dev/null
source scripts/env.sh
bash scripts/samba-dc.sh
bash scripts/postgres.sh
dotnet build -nologo -v q EVBENIA.sln
xvfb-run -a dotnet test EVBENIA.sln --no-build 2>&1 | tee .run/test.log
awk '/Passed!|Failed!/ { for (i = 1; i <= NF; i++) { if ($i == "Failed:") f += $(i + 1); if ($i == "Passed:") p += $(i + 1) } }
  END { print p + 0 " passed, " f + 0 " failed" }' .run/test.log
