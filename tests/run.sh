#!/usr/bin/env bash
# Builds everything and runs the tests under Xvfb with a window manager, with an NTP server on 127.0.0.1 (chrony).
set -euo pipefail
cd "$(dirname "$0")/.."
work=$(mktemp -d)
cat > "$work/chrony.conf" <<CONF
local stratum 8
allow 127.0.0.1
bindaddress 127.0.0.1
port 123
cmdport 0
pidfile $work/chronyd.pid
driftfile $work/chrony.drift
CONF
chronyd -x -f "$work/chrony.conf"
trap 'kill $(cat "$work/chronyd.pid" 2>/dev/null) 2>/dev/null || true' EXIT
dotnet build ExamClock.slnx -nologo -v quiet
xvfb-run -a -s "-screen 0 1920x1080x24" sh -c 'openbox >/dev/null 2>&1 & sleep 1; dotnet test tests/ExamClock.Tests/ExamClock.Tests.csproj --no-build --logger "console;verbosity=normal"'
