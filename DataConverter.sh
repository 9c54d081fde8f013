#!/usr/bin/env bash
# Starts DataConverter under Mono in the caller's current folder: DataConverter.sh <converter> <args...>
exec mono "$(cd "$(dirname "$0")" && pwd)/bin/DataConverter.exe" "$@"
