#!/usr/bin/env bash
# The test command: makes this machine ready (setup.sh), starts the link preview test host,
# builds and runs the tests, and removes the test host again.
set -eu
cd "$(dirname "$0")/.."
bash setup.sh
bash tests/linkhost.sh up
trap 'bash tests/linkhost.sh down' EXIT
dotnet test tests/Prime_Server.Tests
