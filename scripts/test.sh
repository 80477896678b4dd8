#!/usr/bin/env bash
# Installs what is missing, builds everything and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/install.sh
export MONO_IOMAP=all
export ProgramData="${ProgramData:-$PWD/.programdata}"
mkdir -p "$ProgramData"
xvfb-run -a dotnet test Build.sln
