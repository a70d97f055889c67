# Shared by the Windows tool stand-ins in this folder: every stand-in keeps its state under one
# folder, $WINDOWS_STANDIN_STATE (default: ./.windows-standin in the current folder).
STATE="${WINDOWS_STANDIN_STATE:-$PWD/.windows-standin}"
mkdir -p "$STATE"
lower() { printf '%s' "$1" | tr '[:upper:]' '[:lower:]'; }
