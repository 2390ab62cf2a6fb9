#!/bin/bash
# Builds the program and the tests, runs the tests under Mono (inside Xvfb when there is no display)
# and ends with the line "N passed, N failed".
set -e
cd "$(dirname "$0")/.."
dotnet build tests/MirageFlickr.Tests -c Release -nologo -v q
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
result=$(mktemp -d)/result.xml
export MONO_IOMAP=all
run=(mono "$runner" tests/MirageFlickr.Tests/bin/Release/net48/MirageFlickr.Tests.dll -noshadow -parallel none -xml "$result")
if [ -z "$DISPLAY" ]; then run=(xvfb-run -a -s "-screen 0 1280x1024x24" "${run[@]}"); fi
set +e
"${run[@]}"
code=$?
passed=$(grep -o '<assembly [^>]*' "$result" | grep -o ' passed="[0-9]*"' | grep -o '[0-9]*' | awk '{s+=$1} END {print s+0}')
failed=$(grep -o '<assembly [^>]*' "$result" | grep -o ' failed="[0-9]*"' | grep -o '[0-9]*' | awk '{s+=$1} END {print s+0}')
echo "${passed:-0} passed, ${failed:-0} failed"
[ "$code" -eq 0 ] && [ "${failed:-0}" -eq 0 ]
