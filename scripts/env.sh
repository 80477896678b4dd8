# Sourced by the start and test scripts: installs what is missing and sets what the programs need under Mono.
cd "$(dirname "${BASH_SOURCE[0]}")/.."
bash scripts/install.sh
export MONO_IOMAP=all
export ProgramData="${ProgramData:-$PWD/.programdata}"
mkdir -p "$ProgramData"
