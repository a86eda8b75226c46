#!/usr/bin/env bash
# Installs what this machine lacks (Debian: Mono, mono-fastcgi-server4, nginx; npm packages),
# builds the site into src/bin and the SQL Server stand-in, and copies the browser libraries from
# npm into src/lib.
set -euo pipefail
cd "$(dirname "$0")"
need=()
for p in mono-devel mono-fastcgi-server4 nginx; do dpkg -s "$p" >/dev/null 2>&1 || need+=("$p"); done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${need[@]}"
fi
[ -d node_modules/fullcalendar ] || npm install --no-audit --no-fund --loglevel=error
mkdir -p src/lib/jquery src/lib/moment src/lib/fullcalendar
cp node_modules/jquery/dist/jquery.min.js src/lib/jquery/
cp -r node_modules/bootstrap/dist/. src/lib/bootstrap/
cp node_modules/moment/min/moment.min.js src/lib/moment/
cp node_modules/fullcalendar/dist/fullcalendar.min.js node_modules/fullcalendar/dist/fullcalendar.min.css src/lib/fullcalendar/
dotnet build src/ThreeDLabManager.csproj -nologo -v q -clp:NoSummary
dotnet build stubs/SqlServer/SqlServer.csproj -nologo -v q -clp:NoSummary -o stubs/SqlServer/bin
