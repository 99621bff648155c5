#!/usr/bin/env bash
# Installs what is missing, starts the private MariaDB with the schema, builds and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
bash db/setup.sh
dotnet test tests/Tests.csproj
