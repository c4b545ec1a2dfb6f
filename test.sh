#!/usr/bin/env bash
# Builds everything and runs the tests (xunit under Mono) with the cloud stand-in running; ends with "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"
root="$(pwd)"
dotnet build tests/Meldevia.Tests -nologo -v q -clp:ErrorsOnly
dotnet build stubs/CloudStandIn -nologo -v q -clp:ErrorsOnly
trap '"$root"/stubs/CloudStandIn/standin.sh stop "$root/.run/tests"' EXIT
stubs/CloudStandIn/standin.sh start tests/Meldevia.Tests/Data/directory.json 44301 "$root/.run/tests"
packages="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
cd tests
set +e
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" Meldevia.Tests/bin/Debug/net48/Meldevia.Tests.dll -noshadow -xml "$root/.run/tests/results.xml" "$@"
set -e
line="$(grep -o '<assembly [^>]*>' "$root/.run/tests/results.xml" | head -1)"
count() { echo "$line" | sed -n "s/.* $1=\"\([0-9]*\)\".*/\1/p"; }
failed=$(( $(count failed) + $(count errors) ))
echo "$(count passed) passed, $failed failed"
[ "$failed" -eq 0 ] && [ "$(count total)" -gt 0 ]
