#!/usr/bin/env bash
# Starts what the tests and the example need: Debian's rabbitmq-server (the real broker) and, in the background,
# the terminal server stand-in (stubs/TerminalServer) on 127.0.0.1:5341; each only when it doesn't already answer.
set -euo pipefail
cd "$(dirname "$0")"

answers() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

wait_for() {
  for _ in $(seq 120); do
    answers "$1" && return 0
    sleep 1
  done
  echo "$2 does not answer on port $1" >&2
  return 1
}

if ! answers 5672; then
  rabbitmq-server -detached
  wait_for 5672 rabbitmq-server
fi

if ! answers 5341; then
  dotnet build TerminalServer -nologo -v q
  setsid nohup dotnet run --project TerminalServer --no-build > "${TMPDIR:-/tmp}/terminal-server.log" 2>&1 < /dev/null &
  wait_for 5341 "the terminal server stand-in (see ${TMPDIR:-/tmp}/terminal-server.log)"
fi
