#!/usr/bin/env bash
# The start command: makes this machine ready (setup.sh), builds the server and runs it with
# Mono in its output folder, which holds avatars/ and profile_pictures/. A line on standard
# input stops it.
set -eu
cd "$(dirname "$0")"
bash setup.sh
dotnet build src -c Release
cd src/bin/Release/net48
exec mono Prime_Server.exe
