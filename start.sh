#!/usr/bin/env bash
# Installs what is missing, starts the private MariaDB with the schema and the invoice platform stand-in, then the
# service host in the foreground.
set -euo pipefail
cd "$(dirname "$0")"
bash db/setup.sh
dotnet build stubs/InvoicePlatform/InvoicePlatform.csproj
dotnet build host/Host.csproj
mono stubs/InvoicePlatform/bin/Debug/net48/InvoicePlatform.exe &
trap 'kill $!' EXIT
mono host/bin/Debug/net48/Host.exe
