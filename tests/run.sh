#!/usr/bin/env bash
# Builds everything and runs the xunit tests under Mono, in a virtual X display (UpdateFirmware sets the
# Windows Forms cursor), with the modem-line stand-in preloaded for the COM port tests. Extra arguments go to xunit.
set -euo pipefail
cd "$(dirname "$0")/.."
mkdir -p stubs/bin
gcc -shared -fPIC -O2 -o stubs/bin/modemlines.so stubs/modemlines.c -ldl
dotnet build Backend.sln -v q -nologo
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
LD_PRELOAD="$PWD/stubs/bin/modemlines.so" xvfb-run -a mono "$runner" tests/IxraDor.Tests/bin/Debug/net48/IxraDor.Tests.dll -noshadow -noappdomain "$@"
