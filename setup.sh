#!/usr/bin/env bash
# Installs what a fresh Debian machine lacks to build, test and run Modern Terminal AI under Mono.
set -euo pipefail
cd "$(dirname "$0")"
SUDO=""
[ "$(id -u)" -eq 0 ] || SUDO="sudo"
$SUDO apt-get update
DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y --no-install-recommends \
  mono-devel libmono-system-windows-forms4.0-cil libgdiplus xvfb xauth gcc libssl-dev python3
# Real PowerShell 7 for the powershell.exe stand-in in stubs/.
[ -x .tools/pwsh ] || dotnet tool install PowerShell --version 7.6.10 --tool-path .tools
