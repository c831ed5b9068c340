#!/usr/bin/env bash
# Provisions (once) and starts a Samba AD DC for the realm CORP.EXAMPLE on 127.0.0.1 (LDAP only),
# with its files under .run/samba. Administrator's password: $SAMBA_ADMIN_PASSWORD (default below).
set -euo pipefail
cd "$(dirname "$0")/.."
DIR=$PWD/.run/samba
PASS=${SAMBA_ADMIN_PASSWORD:-Passw0rd!Admin}
if ldapsearch -x -H ldap://127.0.0.1 -s base -b '' defaultNamingContext >/dev/null 2>&1; then exit 0; fi
if [ ! -f "$DIR/etc/smb.conf" ]; then
  rm -rf "$DIR"; mkdir -p "$DIR"
  samba-tool domain provision --realm=CORP.EXAMPLE --domain=CORP --server-role=dc --dns-backend=NONE \
    --adminpass="$PASS" --use-rfc2307 --host-name=DC1 --targetdir="$DIR" \
    --option="interfaces=lo" --option="bind interfaces only=yes" >"$DIR/provision.log" 2>&1
  sed -i -e "/^\s*server services/d" -e "/^\[global\]/a\\
	ldap server require strong auth = no\\
	server services = ldap\\
	log file = $DIR/log.samba\\
	pid directory = $DIR/run\\
	ncalrpc dir = $DIR/ncalrpc\\
	winbindd socket directory = $DIR/winbindd\\
	ntp signd socket directory = $DIR/ntp_signd" "$DIR/etc/smb.conf"
  # Test users may get simple passwords and never lock out by age.
  samba-tool domain passwordsettings set -s "$DIR/etc/smb.conf" --complexity=off --min-pwd-length=1 --min-pwd-age=0 --max-pwd-age=0 --history-length=0 >/dev/null
fi
mkdir -p "$DIR/run"
nohup samba -s "$DIR/etc/smb.conf" -M single -F >"$DIR/samba.out" 2>&1 &
for _ in $(seq 60); do
  ldapsearch -x -H ldap://127.0.0.1 -s base -b '' defaultNamingContext >/dev/null 2>&1 && exit 0
  sleep 1
done
echo "Samba AD DC did not start; see $DIR/samba.out" >&2; exit 1
