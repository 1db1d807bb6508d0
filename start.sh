#!/bin/sh
# Starts, from the build output of test.sh (or `dotnet build TALVITRO.sln`), the stand-in hosts
# of stubs/Hosts (the card acquirer and the TALVITRO payments host) and the agent under
# mono-service. /dev/ttyS0 is this machine's console: it is hidden from the agent first, so the
# pinpad's port probe never writes to it.
# `./start.sh hosts` starts the stand-in hosts alone.
# Stop both: kill $(cat /tmp/TALVITRO.ProcessorAgent.lock /tmp/TALVITRO.StandInHosts.pid)
set -e
cd "$(dirname "$0")"
AGENT="$PWD/004_TALVITROProcessorAgent/bin/Debug/net48"
nohup mono stubs/Hosts/bin/Debug/net48/TALVITRO.StandInHosts.exe > /tmp/TALVITRO.StandInHosts.log 2>&1 &
echo $! > /tmp/TALVITRO.StandInHosts.pid
[ "$1" != hosts ] || exit 0
# A lock left by an agent that was killed outright keeps mono-service from starting.
LOCK=/tmp/TALVITRO.ProcessorAgent.lock
[ ! -f $LOCK ] || kill -0 "$(cat $LOCK)" 2>/dev/null || rm -f $LOCK
unshare -m sh -c "[ ! -e /dev/ttyS0 ] || mount --bind /dev/null /dev/ttyS0; exec mono-service -l:$LOCK -d:'$AGENT' '$AGENT/TALVITRO.ProcessorAgent.exe'"
