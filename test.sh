#!/usr/bin/env bash
# Builds the site, starts it (./start.sh), builds and runs the xunit tests under Mono, then stops
# the site. Arguments go to the xunit console runner (e.g. -class ThreeDLabManager.Tests.DataTests).
set -euo pipefail
export LANG=en_US.UTF-8
cd "$(dirname "$0")"
./build.sh
rm -f run/test.sqlite # the tests' own database, made afresh; run/ThreeDLab.sqlite is left as it was
DB_FILE=$PWD/run/test.sqlite ./start.sh
trap './start.sh stop' EXIT
dotnet build tests/ThreeDLabManager.Tests/ThreeDLabManager.Tests.csproj -nologo -v q -clp:NoSummary
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')
runner=$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
set +e
MONO_IOMAP=all mono "$runner" tests/ThreeDLabManager.Tests/bin/ThreeDLabManager.Tests.dll -parallel none "$@" | tee run/xunit.log
rc=${PIPESTATUS[0]}
set -e
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' run/xunit.log |
  awk '{ printf "%d passed, %d failed, %d skipped\n", $1 - $2 - $3 - $4, $2 + $3, $4 }'
exit "$rc"
