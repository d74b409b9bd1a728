#!/usr/bin/env bash
# Builds the program and the server stand-in, starts the stand-in on 127.0.0.1, then the program.
set -e
cd "$(dirname "$0")"
dotnet build Viewer.csproj -nologo -v q
dotnet build stubs/Server/ViewerServer.csproj -nologo -v q
mono stubs/Server/bin/Debug/net48/ViewerServer.exe &
server=$!
trap 'kill $server 2>/dev/null' EXIT
sleep 1
MONO_IOMAP=all mono bin/Debug/net48/Viewer.exe
