#!/usr/bin/env bash
# Installs what is missing, starts the private MariaDB with the schema, then the service host in the foreground.
set -euo pipefail
cd "$(dirname "$0")"
bash db/setup.sh
dotnet build host/Host.csproj
exec mono host/bin/Debug/net48/Host.exe
