#!/usr/bin/env bash
# Starts the service, runs the HTTP tests in tests/ against it, then stops what start.sh started.
set -uo pipefail
ROOT=$(cd "$(dirname "$0")" && pwd)
trap '"$ROOT/stop.sh"' EXIT
command -v zbarimg >/dev/null || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq zbar-tools openssl >/dev/null; }
"$ROOT/start.sh" || exit 1
dotnet restore "$ROOT/tests/tests.csproj" --source /opt/nuget/packages -v q || exit 1
dotnet test "$ROOT/tests/tests.csproj" --no-restore
