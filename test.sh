#!/usr/bin/env bash
# Builds everything, prepares and starts the stand-ins (stubs/) and runs all tests, under Xvfb when
# no DISPLAY is set. Ends with the totals as "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"
if [ -z "${DISPLAY:-}" ]; then
  exec xvfb-run -a -s "-screen 0 1280x800x24" bash "$0" "$@"
fi
dotnet build tests/tests.csproj --nologo -v q
bash stubs/prepare.sh
packages=$(dotnet nuget locals global-packages --list | sed -n 's/^global-packages: //p')
cd tests/bin/Debug/net48
status=0
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests.dll -noshadow 2>&1 | tee test.log || status=$?
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' test.log |
  awk '{ printf "%d passed, %d failed, %d skipped\n", $1 - $2 - $3 - $4, $2 + $3, $4 }'
exit $status
