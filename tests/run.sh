#!/usr/bin/env bash
# Builds every project and runs all tests on Linux, as root. It sets up the local Samba domain
# controller first, and gives the test process the client settings of a domain-joined machine.
set -euo pipefail
cd "$(dirname "$0")/.."
bash tests/samba-dc.sh
export LDAPTLS_CACERT=/var/lib/samba/private/tls/ca.pem LDAPSASL_NOCANON=on LDAPSASL_SECPROPS=maxssf=0
dotnet test AdProvisioningTool.slnx
