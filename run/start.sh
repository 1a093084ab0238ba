#!/usr/bin/env bash
# Builds the solution, starts the SailPlay stand-in on 127.0.0.1:8085 and the iikoFront stand-in with the plug-in loaded.
# The host's data folder is a fresh copy of run/PluginConfigs; type the cashier's commands (help lists them).
set -e
cd "$(dirname "$0")/.."
dotnet build Program.sln -v q -nologo
data=$(mktemp -d)
cp -r run/PluginConfigs "$data/"
mkfifo "$data/sailplay.stdin"
mono stubs/SailPlay.Server/bin/Debug/net48/SailPlay.Server.exe --port 8085 < "$data/sailplay.stdin" > "$data/sailplay.log" 2>&1 &
exec 3> "$data/sailplay.stdin"   # the stand-in stops when this script ends and closes its stdin
IIKOFRONT_DATA="$data" mono stubs/IikoFront/bin/Debug/net48/IikoFront.exe 002_Plugin/src/bin/Debug/net48/Plugin.dll
