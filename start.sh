#!/usr/bin/env bash
# Starts the agent as a user runs it: builds it, starts the broker (with the agent's exchanges) and
# the PDF printer, then runs the program, on Xvfb when there is no X display.
set -eu
cd "$(dirname "$0")"
bash services.sh
dotnet build KKMAgent.slnx -nologo -v q
cd KKMAgent/bin/Debug/net48
if [ -n "${DISPLAY:-}" ]; then
    exec mono KKMAgent.exe
fi
exec xvfb-run -a mono KKMAgent.exe
