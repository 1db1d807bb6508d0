#!/bin/sh
# Builds every part and runs the tests under Mono. /dev/ttyS0 is this machine's console: it is
# hidden first, so the pinpad's port probe never writes to it.
set -e
cd "$(dirname "$0")"
dotnet build TALVITRO.sln
RUNNER="$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
exec unshare -m sh -c "[ ! -e /dev/ttyS0 ] || mount --bind /dev/null /dev/ttyS0; exec mono '$RUNNER' tests/bin/Debug/net48/TALVITRO.Tests.dll -noshadow"
