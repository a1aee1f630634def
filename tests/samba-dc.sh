#!/usr/bin/env bash
# Sets up the test host: a Samba Active Directory domain controller for CORP.TEST on loopback
# (Debian's packages), with the OU and group the directory tests use, and a Kerberos ticket for
# the administrator, as the signed-in user of a domain-joined machine would have. Run as root.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
if ! command -v samba >/dev/null || ! command -v kinit >/dev/null || ! command -v ldapsearch >/dev/null; then
  apt-get update
  apt-get install -y samba-ad-dc samba-ad-provision krb5-user libsasl2-modules-gssapi-mit ldap-utils
fi
if [ -f /run/samba/samba.pid ]; then
  pid=$(cat /run/samba/samba.pid)
  kill "$pid" 2>/dev/null || true
  while kill -0 "$pid" 2>/dev/null; do sleep 0.2; done
fi
rm -f /etc/samba/smb.conf
rm -rf /var/lib/samba/private/* /var/lib/samba/sysvol /var/lib/samba/bind-dns /var/lib/samba/*.tdb /var/cache/samba/*.tdb /run/samba/*
samba-tool domain provision --realm=CORP.TEST --domain=CORP --host-name=dc1 --server-role=dc \
  --dns-backend=SAMBA_INTERNAL --adminpass='Adm1n!Passw0rd' --host-ip=127.0.0.1 \
  --option='interfaces=lo' --option='bind interfaces only=yes' >/dev/null 2>&1
sed -i 's/^\[global\]$/[global]\n\tldap server require strong auth = no/' /etc/samba/smb.conf
grep -q dc1.corp.test /etc/hosts || echo '127.0.0.1 dc1.corp.test dc1 corp.test' >> /etc/hosts
cat >/etc/krb5.conf <<'KRB'
[libdefaults]
 default_realm = CORP.TEST
 dns_lookup_realm = false
 dns_lookup_kdc = false
 rdns = false
[realms]
 CORP.TEST = {
  kdc = 127.0.0.1
  admin_server = 127.0.0.1
 }
[domain_realm]
 .corp.test = CORP.TEST
 corp.test = CORP.TEST
KRB
samba -D
for _ in $(seq 120); do
  LDAPTLS_CACERT=/var/lib/samba/private/tls/ca.pem ldapsearch -LLL -H ldaps://dc1.corp.test -x -b '' -s base defaultNamingContext >/dev/null 2>&1 && break
  sleep 0.5
done
samba-tool ou add 'OU=Provisioning,DC=corp,DC=test' >/dev/null
samba-tool group add Sales >/dev/null
kdestroy 2>/dev/null || true
echo 'Adm1n!Passw0rd' | kinit administrator@CORP.TEST >/dev/null
