#!/usr/bin/env bash
# Builds the site into src/bin, the SQL Server stand-in, and copies the browser libraries from
# npm into src/lib.
set -euo pipefail
cd "$(dirname "$0")"
[ -d node_modules/fullcalendar ] || npm install --no-audit --no-fund --loglevel=error
mkdir -p src/lib/jquery src/lib/moment src/lib/fullcalendar
cp node_modules/jquery/dist/jquery.min.js src/lib/jquery/
cp -r node_modules/bootstrap/dist/. src/lib/bootstrap/
cp node_modules/moment/min/moment.min.js src/lib/moment/
cp node_modules/fullcalendar/dist/fullcalendar.min.js node_modules/fullcalendar/dist/fullcalendar.min.css src/lib/fullcalendar/
dotnet build src/ThreeDLabManager.csproj -nologo -v q -clp:NoSummary
dotnet build stubs/SqlServer/SqlServer.csproj -nologo -v q -clp:NoSummary -o stubs/SqlServer/bin
