#!/usr/bin/env bash
# Builds everything, starts the stand-ins the example needs and runs the example under Xvfb
# (DISPLAY is used when set). The stand-ins end when the example does.
set -u
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build SelmeNex.sln -c Release -nologo -v q || exit 1
pids=()
trap 'kill "${pids[@]}" 2>/dev/null' EXIT
mono stubs/SelmeNexService/bin/Release/net48/SelmeNexService.exe & pids+=($!)
cd example/bin/Release/net48
if [ -n "${DISPLAY:-}" ]; then mono SelmeNex.exe "$@"; else xvfb-run -a -s "-screen 0 1024x768x24" mono SelmeNex.exe "$@"; fi
