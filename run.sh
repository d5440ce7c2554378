#!/usr/bin/env bash
# Builds Modern Terminal AI if needed and starts it under Mono, with the stand-ins from stubs/ on
# its paths. The AI stand-in is started when nothing listens on its port, and stopped at the end.
# Without a DISPLAY it runs under xvfb-run.
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
dotnet build "$root/src/ModernCmd.csproj" -c Release -nologo -v quiet >/dev/null
export PATH="$root/stubs:$PATH"
port=11434
if ! python3 -c "import socket,sys; sys.exit(socket.socket().connect_ex(('127.0.0.1', $port)))" 2>/dev/null; then
  python3 "$root/stubs/ai_server.py" "$port" 2>/dev/null &
  server=$!
  trap 'kill "$server" 2>/dev/null' EXIT
fi
app="$root/src/bin/Release/net48/ModernCmd.exe"
if [ -n "${DISPLAY:-}" ]; then
  mono "$app" "$@"
else
  xvfb-run -a mono "$app" "$@"
fi
