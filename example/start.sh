#!/usr/bin/env bash
# Starts the sensor server stand-in on a free loopback port and the app against it.
#   bash example/start.sh [SENSORS.json]      Ctrl+C stops both.
set -euo pipefail
cd "$(dirname "$0")/.."
sensors="${1:-example/sensors.json}"
port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
(cd stubs/server && [ -d node_modules ] || npm ci --silent --no-audit --no-fund)
node stubs/server/server.js "$port" "$sensors" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
dotnet run --project example -- "http://127.0.0.1:$port" "${DATA_FOLDER:-$(mktemp -d)}"
