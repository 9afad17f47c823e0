#!/usr/bin/env bash
# Builds everything and runs the xunit tests under Mono, in a virtual X display (UpdateFirmware sets the
# Windows Forms cursor), with the modem-line stand-in preloaded for the COM port tests. Extra arguments go to xunit.
set -euo pipefail
cd "$(dirname "$0")/.."
mkdir -p stubs/bin
gcc -shared -fPIC -O2 -o stubs/bin/modemlines.so stubs/modemlines.c -ldl
dotnet build Backend.sln -v q -nologo
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
log=$(mktemp)
set +e
LD_PRELOAD="$PWD/stubs/bin/modemlines.so" xvfb-run -a mono "$runner" tests/IxraDor.Tests/bin/Debug/net48/IxraDor.Tests.dll -noshadow -noappdomain "$@" | tee "$log"
rc=${PIPESTATUS[0]}
set -e
read -r total errors failed skipped < <(sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$log" | tail -1)
rm -f "$log"
echo "tests: $((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"
exit "$rc"
