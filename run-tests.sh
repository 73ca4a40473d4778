#!/bin/sh
# Builds the library, the stand-ins, the example and the tests, then runs the tests under mono.
set -e
cd "$(dirname "$0")"
dotnet build stubs/Tools/StandIns.csproj -nologo -v q
dotnet build examples/Example.csproj -nologo -v q
dotnet build tests/ZALRELIN.DeviceManagement.Tests.csproj -nologo -v q
export MONO_IOMAP=all
set +e
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Debug/net48/ZALRELIN.DeviceManagement.Tests.dll -noshadow "$@" > tests/bin/results.txt
status=$?
cat tests/bin/results.txt
set -e
# The plain closing line: "tests: N passed, N failed".
awk -F"[:,]" '/Total:/ { print "tests: " ($2 - $4 - $6 - $8) " passed, " ($4 + $6) " failed" }' tests/bin/results.txt
exit $status
