#!/usr/bin/env bash
# Installs what is missing (Debian), builds and runs the tests under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
pkgs="mono-complete libgdiplus xvfb ghostscript gcc"
if ! dpkg -s $pkgs >/dev/null 2>&1; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $pkgs >/dev/null
fi
dotnet build FaxSuite.sln
MONO_IOMAP=all xvfb-run -a dotnet test tests/Tests.csproj --no-build
