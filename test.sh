#!/usr/bin/env bash
# The test command: builds, starts the stand-in loyalty service (stubs/run.sh), waits until its port
# answers, runs the tests against it and stops it again.
set -euo pipefail
cd "$(dirname "$0")"
port="${LOYALTY_STUB_PORT:-5443}"
dotnet build
service_log="$(mktemp)"
bash stubs/run.sh >"$service_log" 2>&1 &
service_pid=$!
trap 'kill "$service_pid" 2>/dev/null || true; rm -f "$service_log"' EXIT
answers() { (exec 3<>"/dev/tcp/localhost/$port") 2>/dev/null; }
for _ in $(seq 1 60); do
  if answers || ! kill -0 "$service_pid" 2>/dev/null; then break; fi
  sleep 0.5
done
if ! answers; then
  echo "the stand-in service did not answer on port $port" >&2
  cat "$service_log" >&2
  exit 1
fi
dotnet test
