#!/bin/sh
# Builds every part and runs the tests under Mono. /dev/ttyS0 is this machine's console: it is
# hidden first, so the pinpad's port probe never writes to it.
set -e
cd "$(dirname "$0")"
dotnet build TALVITRO.sln
RUNNER="$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
status=0
unshare -m sh -c "[ ! -e /dev/ttyS0 ] || mount --bind /dev/null /dev/ttyS0; exec mono '$RUNNER' tests/bin/Debug/net48/TALVITRO.Tests.dll -noshadow -xml tests/bin/results.xml" || status=$?
sed -n 's/.*<assembly .* passed="\([0-9]*\)" failed="\([0-9]*\)".*/\1 passed, \2 failed/p' tests/bin/results.xml
exit $status
