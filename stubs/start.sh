#!/usr/bin/env bash
# The start command: builds, starts the stub eSM server in the background, then the app on the
# Android stand-in with its text screen (reads input lines from the terminal; `quit` ends).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build FensaRex.sln -v q -nologo
dotnet run --no-build --project stubs/EsmServer > "${TMPDIR:-/tmp}/fensarex-esmserver.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for _ in $(seq 1 50); do
    curl -s -o /dev/null http://127.0.0.1:5080/api/user/isConnected && break
    sleep 0.2
done
dotnet run --no-build --project stubs/AndroidHost
