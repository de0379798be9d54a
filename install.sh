#!/usr/bin/env bash
# Installs every Debian package the build, the tests and the start need.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
SUDO=""
[ "$(id -u)" = 0 ] || SUDO=sudo
$SUDO apt-get update
$SUDO apt-get install -y --no-install-recommends \
	mono-devel mono-xbuild ca-certificates-mono \
	libgtk2.0-cil-dev libayatana-appindicator0.1-cil-dev libmono-posix4.0-cil libmono-sqlite4.0-cil \
	sqlite3 xdg-utils libglib2.0-bin xvfb xauth imagemagick fonts-dejavu-core dbus-x11
