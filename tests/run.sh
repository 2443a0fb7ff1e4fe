#!/usr/bin/env bash
# The one test command: brings up the hosts (stubs/hosts.sh), builds everything and runs all tests.
set -euo pipefail
cd "$(dirname "$0")/.."
export JALRITEC_HOSTS_DIR=${JALRITEC_HOSTS_DIR:-$(mktemp -d /tmp/jalritec-hosts.XXXXXX)}
unset DISPLAY
# All traffic of the program and its tests stays on this machine (USB address, gateways, mDNS).
export JALRITEC_LOCAL_ADDRESS=127.0.0.1
eval "$(sh stubs/hosts.sh)"
trap 'sh stubs/hosts.sh stop' EXIT
dotnet test JalriTec.sln
