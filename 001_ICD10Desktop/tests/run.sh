#!/usr/bin/env bash
# Builds ICD10Desktop and its tests, then runs the tests under Mono on an X display (Xvfb when none is set).
set -eo pipefail
[ -n "$DISPLAY" ] || exec xvfb-run -a -s "-screen 0 1400x900x24" bash "$0" "$@"
cd "$(dirname "$0")/.."
dotnet build ICD10Desktop.csproj -nologo -v q
dotnet build tests/ICD10Desktop.Tests.csproj -nologo -v q
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
log=$(mktemp)
status=0
mono "$runner" tests/bin/Debug/ICD10Desktop.Tests.dll -parallel none -noappdomain "$@" | tee "$log" || status=$?
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$log" | { read total errors failed skipped; echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"; }
exit $status
