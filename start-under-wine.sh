#!/bin/bash
# Starts DevCoordSvc here under Wine, the stand-in for Windows: publishes the service and the agent
# stand-in self-contained, makes a Wine prefix with both installed as services, then starts
# DevCoordSvc, the bus stand-in on http://127.0.0.1:5080/ and the agent stand-in with
# stubs/Agent/requests.jsonl, and prints the agent's replies. With "prepare" it stops after
# installing. All of it lives in $DEVCOORD_HOME, /tmp/devcoord unless set.
set -euo pipefail
cd "$(dirname "$0")"
home=${DEVCOORD_HOME:-/tmp/devcoord}
export WINEPREFIX=$home/prefix WINEDEBUG=-all
rid=win-x64
[ "$(uname -m)" = aarch64 ] && rid=win-arm64
mkdir -p "$WINEPREFIX"

dotnet publish src -r $rid --self-contained -o "$home/service" > "$home/publish.log"
dotnet publish stubs/Agent -r $rid --self-contained -o "$home/agent" >> "$home/publish.log"
# Wine's background processes inherit output handles, so its output only ever goes to a file. The
# new prefix's wineserver is let end, as services do not start under it; a persistent one keeps
# them alive between commands.
wine wineboot --init >> "$home/wine.log" 2>&1
wineserver -w
wineserver -p
windows=Z:${home//\//\\}
wine sc create DevCoordSvc binpath= "$windows\\service\\DeviceService.exe" >> "$home/wine.log" 2>&1
wine sc create DeviceAgent binpath= "$windows\\agent\\Agent.exe" >> "$home/wine.log" 2>&1
[ "${1:-}" = prepare ] && exit

wine sc start DevCoordSvc >> "$home/wine.log" 2>&1
dotnet build stubs/Bus -o "$home/bus" > "$home/build.log"
dotnet "$home/bus/Bus.dll" http://127.0.0.1:5080/ > "$home/bus.log" 2>&1 &
echo $! > "$home/bus.pid"
cp stubs/Agent/requests.jsonl "$home/agent/"
wine sc start DeviceAgent >> "$home/wine.log" 2>&1
sleep 10
cat "$home/agent/replies.txt"
