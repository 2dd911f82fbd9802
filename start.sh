#!/bin/bash
# The README's start: MariaDB with src/schema.sql loaded, the stand-ins of stubs/, then ws_salesmanager_outstanding.exe
# under mono-service in the foreground until it is stopped (Ctrl-C or SIGTERM).
set -e
cd "$(dirname "$0")"
service mariadb start
mysql < src/schema.sql
stubs/start
dotnet build src -c Release
cd src/bin/Release/net48
exec mono-service --debug -l:/tmp/ws_salesmanager_outstanding.lock ws_salesmanager_outstanding.exe
