#!/usr/bin/env bash
# Installs what is missing, starts the test peers (scripts/peers.sh), builds everything and runs every test.
set -euo pipefail
. "$(dirname "$0")/env.sh"
bash scripts/peers.sh start
trap 'bash scripts/peers.sh stop' EXIT
. scripts/peers.env
xvfb-run -a dotnet test Build.sln
