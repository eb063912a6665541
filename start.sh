#!/usr/bin/env bash
# Builds the tool, starts the SQL Server stand-in from stubs/ on 127.0.0.1:1433, and runs the
# tool under Mono with its registry in stubs/registry. Extra arguments go to the stand-in.
set -e
cd "$(dirname "$0")"
dotnet build src -nologo -v q -o build
python3 stubs/sqlserver.py "$@" &
trap 'kill $!' EXIT
MONO_REGISTRY_PATH="$PWD/stubs/registry" MONO_IOMAP=all mono build/MsSqlGenerator.exe
