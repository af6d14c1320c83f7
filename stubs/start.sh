#!/usr/bin/env bash
# Starts PrireVex with the stand-ins these machines need: builds, serves the ElmeRenStarter stand-in's
# output folder as tbl_moduller from the SqlServer stand-in on port 1433, runs PrireVex in its output
# folder and stops the stand-in when PrireVex exits.
set -eu
cd "$(dirname "$0")/.."
dotnet build
mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe 1433 stubs/ElmeRenStarter/bin/Debug/net48 &
sunucu=$!
trap 'kill $sunucu' EXIT
until (: > /dev/tcp/127.0.0.1/1433) 2>/dev/null; do sleep 0.2; done
cd src/PrireVex/bin/Debug/net48
MONO_IOMAP=all mono PrireVex.exe
