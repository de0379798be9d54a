#!/usr/bin/env bash
# Builds the solution and runs the xunit tests under Mono.
set -uo pipefail
cd "$(dirname "$0")"
dotnet build WELVAVIA.slnx -c Release -nologo -v q || exit 1
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
out=$(mktemp)
# The program's tests run GTK# code: without a display they get one from Xvfb.
xvfb=()
[ -n "${DISPLAY:-}" ] || xvfb=(xvfb-run -a -s "-screen 0 1280x900x24")
# The program keeps its data under $HOME/WELVAVIA: the tests get a scratch HOME of their own.
home=$(mktemp -d)
HOME="$home" MONO_IOMAP=all "${xvfb[@]}" mono "$runner" tests/WELVAVIA.Tests/bin/Release/net48/WELVAVIA.Tests.dll -noshadow -noappdomain -parallel none 2>&1 | tee "$out"
rc=${PIPESTATUS[0]}
# The plain closing line: N passed, N failed
awk -F'[:,]' '/Total:/ { t=$2+0; f=$6+0; e=$4+0; s=$8+0; printf "%d passed, %d failed, %d skipped\n", t-f-e-s, f+e, s }' "$out"
rm -rf "$out" "$home"
exit $rc
