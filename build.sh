#!/usr/bin/env bash
# Installs what is missing, builds DataConverter and the stand-ins in stubs/ into bin/, runs all tests.
set -euo pipefail
cd "$(dirname "$0")"

if ! dpkg -s mono-complete p7zip-full >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete p7zip-full
fi

dotnet build src/DataConverter.csproj -c Release
dotnet build stubs/SDRV/SDRV.csproj -c Release
gcc -shared -fPIC -O2 -Wall -o bin/libkernel32stub.so stubs/kernel32/kernel32.c
# AppController starts 7-Zip as 7za.exe in the install folder.
ln -sf "$(command -v 7za)" bin/7za.exe

dotnet test tests/DataConverter.Tests.csproj -c Release
