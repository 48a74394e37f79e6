#!/usr/bin/env bash
# Builds every project and runs all tests (net48 under Mono). Installs what it needs.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete
fi
export MONO_IOMAP=all
bash scripts/db-start.sh
bash scripts/mail-start.sh
bash scripts/ftp-start.sh
dotnet build Backend.sln
dotnet test tests/Backend.Tests/Backend.Tests.csproj --no-build
