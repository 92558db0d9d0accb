#!/usr/bin/env bash
# Builds the test project with the parts it covers and runs the xunit tests under Mono; prints "N passed, N failed".
set -eu
cd "$(dirname "$0")"
dotnet build Security.slnx -v q -nologo
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner=$(ls "$packages"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
set +e
MONO_IOMAP=all mono "$runner" tests/bin/Debug/Security.Tests.dll -parallel none -xml tests/bin/results.xml
rc=$?
set -e
total=$(grep -o 'total="[0-9]*"' tests/bin/results.xml | head -1 | grep -o '[0-9]*' || echo 0)
failed=$(grep -o 'failed="[0-9]*"' tests/bin/results.xml | head -1 | grep -o '[0-9]*' || echo 0)
echo "$((total - failed)) passed, $failed failed"
exit $rc
