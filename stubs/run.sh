#!/usr/bin/env bash
# Builds ExamClock and its stand-ins, puts the Core and Updater stand-ins beside the exe,
# starts the server stand-in on 127.0.0.1 and starts the clock against it.
set -euo pipefail
cd "$(dirname "$0")/.."
port="${EXAMCLOCK_STANDIN_PORT:-8790}"
dotnet build ExamClock.slnx -c Release -v quiet -nologo
app=src/bin/Release/net48
cp stubs/ExamClock.Core/bin/Release/net48/ExamClock.Core.exe stubs/ExamClock.Updater/bin/Release/net48/ExamClock.Updater.exe "$app/"
nohup mono stubs/ExamClock.Server/bin/Release/net48/ExamClock.Server.exe "$port" >/dev/null 2>&1 &
export EXAMCLOCK_GROUP_JSON_URL="http://127.0.0.1:$port/examclock/group.json"
export EXAMCLOCK_UPDATE_LOG_URL="http://127.0.0.1:$port/examclock/%E6%9B%B4%E6%96%B0%E6%97%A5%E5%BF%97.txt"
export EXAMCLOCK_AI_URL="http://127.0.0.1:$port/examclock/ai/chat"
export EXAMCLOCK_UPDATE_MANIFEST="$PWD/stubs/data/update_manifest.json"
sleep 1
exec mono "$app/ExamClock.exe"
