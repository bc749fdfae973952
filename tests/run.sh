#!/usr/bin/env bash
# The test command: makes this machine ready (setup.sh), then builds and runs the tests.
set -eu
cd "$(dirname "$0")/.."
bash setup.sh
dotnet test tests/Prime_Server.Tests
