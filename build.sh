#!/bin/sh
# ./build.sh        builds the solution
# ./build.sh test   builds it and runs the tests under Mono
set -e
cd "$(dirname "$0")"
dotnet build Dalvonia.sln -nologo -v q
if [ "$1" = "test" ]; then
    runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
    export MONO_IOMAP=all
    display=""
    [ -z "${DISPLAY:-}" ] && display="xvfb-run -a"
    $display mono "$runner" tests/bin/Debug/net48/Dalvonia.Tests.dll -noshadow -parallel none -xml tests/bin/results.xml
fi
