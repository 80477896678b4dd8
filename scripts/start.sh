#!/usr/bin/env bash
# Builds and starts the WelriNix program; on a machine without a display it runs under Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/install.sh
export MONO_IOMAP=all
export ProgramData="${ProgramData:-$PWD/.programdata}"
mkdir -p "$ProgramData"
dotnet build 004_WelriNix/WelriNix.csproj
if [ -n "${DISPLAY:-}" ]; then
  exec mono 004_WelriNix/bin/Debug/net48/WelriNix.exe
fi
exec xvfb-run -a -s "-screen 0 1280x800x24" mono 004_WelriNix/bin/Debug/net48/WelriNix.exe
