#!/usr/bin/env bash
# Starts services.mvc.api on http://127.0.0.1:8080/ : PostgreSQL, the build, fastcgi-mono-server4 behind nginx.
# Safe to run again: it restarts what it started before.
set -euo pipefail
ROOT=$(cd "$(dirname "$0")" && pwd)
RUN="$ROOT/.run"
DB=servicesmvc
mkdir -p "$RUN"

if ! command -v mono >/dev/null || ! command -v fastcgi-mono-server4 >/dev/null || ! command -v nginx >/dev/null || ! command -v pg_ctlcluster >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete mono-fastcgi-server4 nginx-light libgdiplus postgresql >/dev/null
fi

service postgresql start >/dev/null
until su postgres -c "psql -qAtc 'SELECT 1'" >/dev/null 2>&1; do sleep 1; done
su postgres -c "psql -qAtc \"SELECT 1 FROM pg_roles WHERE rolname = '$DB'\"" | grep -q 1 \
  || su postgres -c "psql -qc \"CREATE ROLE $DB LOGIN PASSWORD '$DB'\""
su postgres -c "psql -qAtc \"SELECT 1 FROM pg_database WHERE datname = '$DB'\"" | grep -q 1 \
  || su postgres -c "psql -qc 'CREATE DATABASE $DB OWNER $DB'"
PGPASSWORD=$DB psql -q -h 127.0.0.1 -U $DB -d $DB -v ON_ERROR_STOP=1 -f "$ROOT/src/App_Data/schema.sql" -f "$ROOT/stubs/solver.sql" >/dev/null

dotnet build "$ROOT/src/services.mvc.api.csproj" -nologo -v q
dotnet build "$ROOT/stubs/server/server.csproj" -nologo -v q

"$ROOT/stop.sh" --app-only
mono "$ROOT/stubs/server/bin/server.exe" http://127.0.0.1:8091/ >"$RUN/stand-in.log" 2>&1 &
echo $! >"$RUN/stand-in.pid"
fastcgi-mono-server4 /applications=/:"$ROOT/src/" /socket=tcp:127.0.0.1:9081 /printlog=false >"$RUN/fastcgi.log" 2>&1 &
echo $! >"$RUN/fastcgi.pid"
cat >"$RUN/nginx.conf" <<CONF
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
  access_log off;
  client_max_body_size 50m;
  client_body_temp_path $RUN;
  fastcgi_temp_path $RUN;
  server {
    listen 127.0.0.1:8080;
    root $ROOT/src;
    location / {
      fastcgi_pass 127.0.0.1:9081;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
CONF
nginx -c "$RUN/nginx.conf" -p "$RUN"

for _ in $(seq 1 120); do
  curl -sf -o /dev/null http://127.0.0.1:8080/ && { echo "services.mvc.api: http://127.0.0.1:8080/"; exit 0; }
  sleep 1
done
echo "services.mvc.api did not answer; see $RUN/fastcgi.log" >&2
exit 1
