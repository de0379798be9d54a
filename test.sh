#!/usr/bin/env bash
# Builds the solution and runs the xunit tests under Mono.
set -uo pipefail
cd "$(dirname "$0")"
dotnet build WELVAVIA.slnx -c Release -nologo -v q || exit 1
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
# The program's tests run GTK# code: without a display they get one from Xvfb.
xvfb=()
[ -n "${DISPLAY:-}" ] || xvfb=(xvfb-run -a -s "-screen 0 1280x900x24")
all=$(mktemp)
# The program's state (AppManager, the engine, HOME) is process-wide: each test class runs in a
# runner of its own, with a scratch HOME, since the program keeps its data under $HOME/WELVAVIA.
for class in $(grep -l '\[Fact' tests/WELVAVIA.Tests/*.cs | xargs grep -h -o 'public class [A-Za-z]*Tests' | awk '{print $3}'); do
	out=$(mktemp)
	home=$(mktemp -d)
	HOME="$home" MONO_IOMAP=all setsid "${xvfb[@]}" mono "$runner" tests/WELVAVIA.Tests/bin/Release/net48/WELVAVIA.Tests.dll -noshadow -noappdomain -parallel none -class "WELVAVIA.Tests.$class" > "$out" 2>&1 &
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
	grep "Total:" "$out" >> "$all" || echo "Total: 1, Errors: 1, Failed: 0, Skipped: 0 ($class did not finish)" >> "$all"
	rm -rf "$out" "$home"
done
# The plain closing line: N passed, N failed
awk -F'[:,]' '/Total:/ { t+=$2; e+=$4; f+=$6; s+=$8 } END { printf "%d passed, %d failed, %d skipped\n", t-f-e-s, f+e, s; exit (t > 0 && f + e == 0) ? 0 : 1 }' "$all"
rc=$?
rm -f "$all"
exit $rc
