#!/usr/bin/env bash
# Starts the Web API (DataWebApi) under Mono's ASP.NET: the product database first
# (scripts/db-start.sh), a build of 001 when needed, then fastcgi-mono-server4 serving the site and
# nginx in front of it on 127.0.0.1, and waits until the API answers. Idempotent: a running API is
# left alone unless its build, its configuration or the database was renewed (then it is restarted).
#   bash scripts/webapi-start.sh          start (or check) it
#   bash scripts/webapi-start.sh stop     stop nginx and the FastCGI server started here
# Settings (environment): KS_WEBAPI_PORT (8088, nginx), KS_WEBAPI_FCGI_PORT (9088),
# KS_WEBAPI_RUN_DIR (/tmp/ks-webapi: pid files, nginx config, logs). API log: /var/log/ks/portal/.
set -euo pipefail
cd "$(dirname "$0")/.."
ROOT=$(pwd)
SITE="$ROOT/DataWebApi"
PORT=${KS_WEBAPI_PORT:-8088}
FCGI_PORT=${KS_WEBAPI_FCGI_PORT:-9088}
RUN=${KS_WEBAPI_RUN_DIR:-/tmp/ks-webapi}
NGINX_PID="$RUN/nginx.pid"
FCGI_PID="$RUN/fcgi.pid"
mkdir -p "$RUN"

running() { [ -f "$1" ] && kill -0 "$(cat "$1")" 2>/dev/null; }
stop_pid() {
  if running "$1"; then
    local pid; pid=$(cat "$1")
    kill "$pid"
    for i in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    kill -0 "$pid" 2>/dev/null && kill -9 "$pid"
  fi
  rm -f "$1"
}

if [ "${1:-}" = "stop" ]; then
  stop_pid "$NGINX_PID"
  stop_pid "$FCGI_PID"
  echo "webapi: stopped"
  exit 0
fi

# 1. What it runs on (Debian packages)
missing=()
command -v mono >/dev/null 2>&1 || missing+=(mono-complete)
command -v fastcgi-mono-server4 >/dev/null 2>&1 || missing+=(mono-fastcgi-server4)
command -v nginx >/dev/null 2>&1 || [ -x /usr/sbin/nginx ] || missing+=(nginx)
command -v curl >/dev/null 2>&1 || missing+=(curl)
# The ODBC driver manager (DataSources lists its data sources) and its PostgreSQL driver.
command -v odbcinst >/dev/null 2>&1 || missing+=(unixodbc odbc-postgresql)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi
NGINX=$(command -v nginx || echo /usr/sbin/nginx)
export MONO_IOMAP=all

# 2. The product database. The API keeps what it read from it at start-up (encryption keys): a server
# started on another build of the database is restarted.
bash scripts/db-start.sh
DB_HASH=$(runuser -u postgres -- psql -p "${PGPORT:-5432}" -X -At -c "SELECT shobj_description(oid, 'pg_database') FROM pg_database WHERE datname = 'ks_object'")
RESTART=0
[ "$DB_HASH" = "$(cat "$RUN/fcgi.db" 2>/dev/null)" ] || RESTART=1

# 3. Build 001 when its output is missing or older than any source, project or config file
DLL="$SITE/bin/DataWebApi.dll"
if [ ! -f "$DLL" ] || [ -n "$(find . -path ./tests -prune -o -path '*/bin' -prune -o -path '*/obj' -prune -o \
     \( -name '*.cs' -o -name '*.csproj' -o -name '*.json' -o -name 'Directory.Build.props' \) -newer "$DLL" -print -quit)" ]; then
  echo "webapi: building DataWebApi"
  dotnet build "$SITE/DataWebApi.csproj" -nologo -v q >"$RUN/build.log" 2>&1 || { cat "$RUN/build.log"; exit 1; }
  touch "$DLL"
  RESTART=1
fi
# A running server started before the last build or configuration change is restarted.
if running "$FCGI_PID" && [ -n "$(find "$DLL" "$SITE/Web.config" "$SITE/Global.asax" "$SITE/log4net.config" -newer "$FCGI_PID" -print -quit)" ]; then
  RESTART=1
fi
mkdir -p /var/log/ks/portal /var/lib/ks/epak /var/lib/ks/reports /var/lib/ks/scripts /var/lib/ks/ers

# 4. FastCGI server (Mono's ASP.NET) serving the site
if [ "$RESTART" = 1 ]; then stop_pid "$FCGI_PID"; fi
if ! running "$FCGI_PID"; then
  setsid fastcgi-mono-server4 /applications=/:"$SITE" /socket=tcp:127.0.0.1:"$FCGI_PORT" \
    >"$RUN/fcgi.log" 2>&1 </dev/null &
  echo $! >"$FCGI_PID"
  echo "$DB_HASH" >"$RUN/fcgi.db"
fi

# 5. nginx on 127.0.0.1, handing every request to the FastCGI server
mkdir -p "$RUN/nginx-temp"
cat >"$RUN/nginx.conf.new" <<EOF
worker_processes 1;
pid $NGINX_PID;
error_log $RUN/nginx-error.log;
events { worker_connections 256; }
http {
  access_log $RUN/nginx-access.log;
  client_body_temp_path $RUN/nginx-temp/body;
  fastcgi_temp_path $RUN/nginx-temp/fastcgi;
  proxy_temp_path $RUN/nginx-temp/proxy;
  uwsgi_temp_path $RUN/nginx-temp/uwsgi;
  scgi_temp_path $RUN/nginx-temp/scgi;
  client_max_body_size 100m;
  fastcgi_read_timeout 300s;
  server {
    listen 127.0.0.1:$PORT;
    root $SITE;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass 127.0.0.1:$FCGI_PORT;
    }
  }
}
EOF
if ! cmp -s "$RUN/nginx.conf.new" "$RUN/nginx.conf"; then
  mv "$RUN/nginx.conf.new" "$RUN/nginx.conf"
  stop_pid "$NGINX_PID"
else
  rm -f "$RUN/nginx.conf.new"
fi
if ! running "$NGINX_PID"; then
  "$NGINX" -p "$RUN" -e "$RUN/nginx-error.log" -c "$RUN/nginx.conf"
fi

# 6. Wait until the API answers: a protected route refuses a request without a token (403) once
# ASP.NET, Web API and the OWIN start-up have run (the first request starts them).
URL="http://127.0.0.1:$PORT/login/keepAlive"
for i in $(seq 1 180); do
  code=$(curl -s -o /dev/null -w '%{http_code}' --max-time 60 "$URL" || true)
  [ "$code" = 403 ] && break
  running "$FCGI_PID" || break
  sleep 1
done
if [ "${code:-}" != 403 ]; then
  echo "webapi: the API did not answer on $URL (last status: ${code:-none})" >&2
  tail -n 40 "$RUN/fcgi.log" >&2 || true
  tail -n 40 /var/log/ks/portal/KSPortal.log >&2 2>/dev/null || true
  exit 1
fi
echo "webapi: serving DataWebApi on http://127.0.0.1:$PORT/ (FastCGI log $RUN/fcgi.log, API log /var/log/ks/portal/KSPortal.log)"
