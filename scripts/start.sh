#!/usr/bin/env bash
# Builds and starts the WelriNix program; on a machine without a display it runs under Xvfb.
set -euo pipefail
. "$(dirname "$0")/env.sh"
dotnet build WelriNix/WelriNix.csproj
if [ -n "${DISPLAY:-}" ]; then
  exec mono WelriNix/bin/Debug/net48/WelriNix.exe
fi
exec xvfb-run -a -s "-screen 0 1280x800x24" mono WelriNix/bin/Debug/net48/WelriNix.exe
