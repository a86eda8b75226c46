#!/usr/bin/env bash
# Starts the site: builds if needed, starts the SQL Server stand-in (making the database from
# src/App_Data/schema.sql when it is missing), mono-fastcgi-server4 and nginx on loopback ports,
# then prints the address. `./start.sh stop` stops all three.
# Settings: SITE_PORT (default 8080), FASTCGI_PORT (default 9010); the database port is the one
# in src/Web.config's MainConnectionString; DB_FILE (default run/ThreeDLab.sqlite) is the database.
set -euo pipefail
export LANG=en_US.UTF-8
cd "$(dirname "$0")"
ROOT=$PWD
RUN=$ROOT/run
SITE_PORT=${SITE_PORT:-8080}
FASTCGI_PORT=${FASTCGI_PORT:-9010}
DB_FILE=${DB_FILE:-$RUN/ThreeDLab.sqlite}
DB_PORT=$(grep -o 'Data Source=127.0.0.1,[0-9]*' src/Web.config | grep -o '[0-9]*$')
MAIL_DIR=$(grep -o 'pickupDirectoryLocation="[^"]*"' src/Web.config | cut -d'"' -f2)

stop() {
  for p in nginx fastcgi sqlserver; do
    if [ -f "$RUN/$p.pid" ]; then kill "$(cat "$RUN/$p.pid")" 2>/dev/null || true; rm -f "$RUN/$p.pid"; fi
  done
  sleep 1
}

wait_for() { # port, what
  for _ in $(seq 1 120); do
    (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
    sleep 0.5
  done
  echo "start.sh: $2 did not start; see $RUN" >&2; exit 1
}

if [ "${1:-}" = stop ]; then stop; exit 0; fi
stop
mkdir -p "$RUN" "$MAIL_DIR"
[ -f src/bin/ThreeDLabManager.dll ] && [ -f stubs/SqlServer/bin/SqlServer.dll ] && [ -d src/lib ] || ./build.sh

dotnet stubs/SqlServer/bin/SqlServer.dll --port "$DB_PORT" --db "$DB_FILE" --schema src/App_Data/schema.sql \
  > "$RUN/sqlserver.log" 2>&1 &
echo $! > "$RUN/sqlserver.pid"
wait_for "$DB_PORT" "the SQL Server stand-in"

MONO_IOMAP=all fastcgi-mono-server4 --applications=/:"$ROOT/src" --socket=tcp:127.0.0.1:$FASTCGI_PORT \
  > "$RUN/fastcgi.log" 2>&1 &
echo $! > "$RUN/fastcgi.pid"
wait_for "$FASTCGI_PORT" "mono-fastcgi-server4"

cat > "$RUN/nginx.conf" <<CONF
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events { worker_connections 64; }
http {
  access_log $RUN/nginx-access.log;
  include /etc/nginx/mime.types;
  client_body_temp_path $RUN/nginx-body; fastcgi_temp_path $RUN/nginx-fastcgi;
  proxy_temp_path $RUN/nginx-proxy; uwsgi_temp_path $RUN/nginx-uwsgi; scgi_temp_path $RUN/nginx-scgi;
  client_max_body_size 20m;
  server {
    listen 127.0.0.1:$SITE_PORT;
    root $ROOT/src;
    location ~ ^/(lib|Content|Images|EquipmentImages|Datasheets)/ { try_files \$uri =404; }
    location / {
      fastcgi_pass 127.0.0.1:$FASTCGI_PORT;
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_read_timeout 300;
    }
  }
}
CONF
nginx -c "$RUN/nginx.conf"
wait_for "$SITE_PORT" "nginx"
curl -s -o /dev/null --max-time 300 "http://127.0.0.1:$SITE_PORT/" || true
echo "ThreeDLabManager is at http://127.0.0.1:$SITE_PORT/"
