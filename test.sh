#!/usr/bin/env bash
# The test command: builds the solution and runs its tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build
dotnet test
