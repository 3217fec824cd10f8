#!/usr/bin/env bash
# Builds TorControl, prepares and starts the stand-ins (stubs/), points the program's config at
# them and starts the program under Mono.
set -euo pipefail
cd "$(dirname "$0")"
STUB_PORT=${STUB_PORT:-8500}
dotnet build src/TorControl.csproj --nologo -v q
bash stubs/prepare.sh
cd src/bin/Debug/net48
sed -i -e "s|key=\"ExternalIPService\" value=\"[^\"]*\"|key=\"ExternalIPService\" value=\"http://ip.localhost:$STUB_PORT/ip\"|" \
  -e "s|key=\"ToolsUrl\" value=\"[^\"]*\"|key=\"ToolsUrl\" value=\"http://localhost:$STUB_PORT/tools/\"|" TorControl.exe.config
exec mono TorControl.exe
