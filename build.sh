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
    # Each test class runs in a process of its own, as each program does: the settings, the engine and the
    # window keep static state.
    status=0
    rm -f tests/bin/results*.xml
    for c in $(grep -ho "public class [A-Za-z]*Tests\b" tests/*.cs | cut -d" " -f3); do
        # Now and then Mono itself aborts (SIGABRT: an assertion or FailFast of the runtime) when the window aborts a
        # request thread at a point the runtime does not survive; that class, which gave no result, runs once more.
        for run in 1 2; do
            rc=0
            $display mono "$runner" tests/bin/Debug/net48/Dalvonia.Tests.dll -noshadow -parallel none -xml "tests/bin/results-$c.xml" -class "Dalvonia.Tests.$c" || rc=$?
            [ $rc = 134 ] && [ $run = 1 ] || break
            echo "Dalvonia.Tests.$c: Mono aborted (exit 134); the class runs again"
        done
        [ $rc = 0 ] || status=1
    done
    exit $status
fi
