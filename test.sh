#!/usr/bin/env bash
# Installs nothing; builds the site, starts it (./start.sh), builds and runs the xunit tests under
# Mono, then stops the site. Exits with the test runner's code.
set -euo pipefail
cd "$(dirname "$0")"
./build.sh
./start.sh
trap './start.sh stop' EXIT
dotnet build tests/ThreeDLabManager.Tests/ThreeDLabManager.Tests.csproj -nologo -v q -clp:NoSummary
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
MONO_IOMAP=all mono "$runner" tests/ThreeDLabManager.Tests/bin/ThreeDLabManager.Tests.dll -parallel none "$@"
