#!/usr/bin/env bash
# Starts the program: the stand-in sync server first (unless one already listens on its port),
# then WELVAVIA.Linux.exe, under Xvfb when there is no display. Builds first when needed.
# HOME decides which account and device the program is (its data lives in $HOME/WELVAVIA).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
exe="$here/build/WELVAVIA.Linux/bin/Release/net48/WELVAVIA.Linux.exe"
server="$here/stubs/SyncServer/bin/Release/net48/SyncServer.exe"
[ -f "$exe" ] && [ -f "$server" ] || dotnet build "$here/WELVAVIA.slnx" -c Release -nologo -v q
if ! (exec 3<>/dev/tcp/127.0.0.1/55443) 2>/dev/null; then
	mono "$server" --port 55443 >> "${TMPDIR:-/tmp}/welvavia-syncserver.log" 2>&1 &
	sleep 1
fi
export MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then
	exec mono "$exe" "$@"
else
	exec xvfb-run -a -s "-screen 0 1280x900x24" mono "$exe" "$@"
fi
