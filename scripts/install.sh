#!/usr/bin/env bash
# Installs the Debian packages that the build, the programs and the tests need (as root).
set -euo pipefail
packages="mono-complete openssh-server openssl xvfb xauth"
missing=""
for p in $packages; do
  dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "install ok installed" || missing="$missing $p"
done
if [ -n "$missing" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $missing
fi
