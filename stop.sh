#!/usr/bin/env bash
# Stops what start.sh started; with --app-only PostgreSQL keeps running.
ROOT=$(cd "$(dirname "$0")" && pwd)
RUN="$ROOT/.run"
[ -f "$RUN/nginx.pid" ] && nginx -c "$RUN/nginx.conf" -p "$RUN" -s quit 2>/dev/null
for p in "$RUN"/*.pid; do
  [ -f "$p" ] && kill "$(cat "$p")" 2>/dev/null
  rm -f "$p"
done
[ "${1:-}" = "--app-only" ] || service postgresql stop >/dev/null
exit 0
