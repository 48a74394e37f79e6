#!/usr/bin/env bash
# Starts the service (KSService) in the foreground under Mono: the product database first
# (scripts/db-start.sh), a build when needed, then KSService.exe. Ctrl-C (or SIGTERM) stops the
# modules and ends it. Log: /var/log/ks/KSService.log (and the console).
set -euo pipefail
cd "$(dirname "$0")/.."
if ! command -v mono >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete
fi
export MONO_IOMAP=all
bash scripts/db-start.sh
EXE=KSService/bin/Debug/net48/KSService.exe
# Rebuilt when missing or older than any source or project file of the parts.
if [ ! -f "$EXE" ] || [ -n "$(find . -path ./tests -prune -o -path '*/bin' -prune -o -path '*/obj' -prune -o \
     \( -name '*.cs' -o -name '*.csproj' -o -name '*.config' -o -name '*.json' -o -name '*.properties' \) -newer "$EXE" -print -quit)" ]; then
  dotnet build KSService/KSService.csproj -nologo -v q
fi
mkdir -p /var/log/ks /var/lib/ks/scripts /var/lib/ks/attachments /var/lib/ks/ers /var/lib/ks/files /var/lib/ks/reports
exec mono "$EXE" "$@"
