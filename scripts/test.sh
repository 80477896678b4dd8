#!/usr/bin/env bash
# Installs what is missing, starts the test peers (scripts/peers.sh), builds everything and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/install.sh
export MONO_IOMAP=all
export ProgramData="${ProgramData:-$PWD/.programdata}"
mkdir -p "$ProgramData"
bash scripts/peers.sh start
trap 'bash scripts/peers.sh stop' EXIT
. scripts/peers.env
xvfb-run -a dotnet test Build.sln
