#!/usr/bin/env bash
# The one test command: builds everything and runs all tests.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet test JalriTec.sln
