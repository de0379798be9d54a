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
HOME="$home" MONO_IOMAP=all setsid "${xvfb[@]}" mono "$runner" tests/WELVAVIA.Tests/bin/Release/net48/WELVAVIA.Tests.dll -noshadow -noappdomain -parallel none > "$out" 2>&1 &
pid=$!
tail -n +1 -f --pid=$pid "$out" &
# Threads the program leaves behind may keep the runner alive after its summary: it gets 20 s.
while kill -0 $pid 2>/dev/null && ! grep -q "Total:" "$out"; do
	sleep 2
done
for i in $(seq 10); do kill -0 $pid 2>/dev/null && sleep 2; done
kill -- -$pid 2>/dev/null
wait $pid 2>/dev/null
sleep 1
# The plain closing line: N passed, N failed
awk -F'[:,]' '/Total:/ { t=$2+0; f=$6+0; e=$4+0; s=$8+0; printf "%d passed, %d failed, %d skipped\n", t-f-e-s, f+e, s; bad=f+e; found=1 } END { exit (found && bad == 0) ? 0 : 1 }' "$out"
rc=$?
rm -rf "$out" "$home"
exit $rc
