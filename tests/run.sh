#!/usr/bin/env bash
# Builds everything and runs all tests, starting the services they need.
set -eu -o pipefail
cd "$(dirname "$0")/.."
bash services.sh
dotnet build KKMAgent.slnx -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
status=0
xvfb-run -a mono "$runner" tests/bin/Debug/net48/KKMAgent.Tests.dll -noappdomain -parallel none | tee /tmp/kkm-tests.log || status=$?
# The plain closing line: N passed, N failed.
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' /tmp/kkm-tests.log |
    { read total errors failed skipped; echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"; }
exit $status
