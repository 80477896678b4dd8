#!/usr/bin/env bash
# Builds and starts the WelriNix program; on a machine without a display it runs under Xvfb.
set -euo pipefail
. "$(dirname "$0")/env.sh"
dotnet build 004_WelriNix/WelriNix.csproj
if [ -n "${DISPLAY:-}" ]; then
  exec mono 004_WelriNix/bin/Debug/net48/WelriNix.exe
fi
exec xvfb-run -a -s "-screen 0 1280x800x24" mono 004_WelriNix/bin/Debug/net48/WelriNix.exe
