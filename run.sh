#!/usr/bin/env bash
# Builds Modern Terminal AI if needed and starts it under Mono, with the stand-ins from stubs/ on
# its paths. Without a DISPLAY it runs under xvfb-run.
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
dotnet build "$root/src/ModernCmd.csproj" -c Release -nologo -v quiet >/dev/null
export PATH="$root/stubs:$PATH"
app="$root/src/bin/Release/net48/ModernCmd.exe"
if [ -n "${DISPLAY:-}" ]; then
  mono "$app" "$@"
else
  xvfb-run -a mono "$app" "$@"
fi
