#!/usr/bin/env bash
# Starts the two stand-ins of stubs/ (SQL Server on 127.0.0.1:14330 with a fresh database made
# from src/schema.sql and stubs/SqlServer/sample.sql, the vendor's web system on 127.0.0.1:18080
# with stubs/Hcsp/orders.json), then the service with http_proxy pointing at the web stand-in.
# Press Enter (or Ctrl+C) to stop the service; the stand-ins end with it. The database stays in
# stubs/SqlServer/demo.db to be read afterwards.
set -e
cd "$(dirname "$0")"
dotnet build stubs/SqlServer -v q -nologo
dotnet build stubs/Hcsp -v q -nologo
dotnet build src -v q -nologo
rm -f stubs/SqlServer/demo.db
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 14330 stubs/SqlServer/demo.db src/schema.sql stubs/SqlServer/sample.sql &
SQL_PID=$!
dotnet stubs/Hcsp/bin/Debug/net10.0/Hcsp.dll 18080 stubs/Hcsp/orders.json &
HCSP_PID=$!
trap 'kill $SQL_PID $HCSP_PID 2>/dev/null' EXIT
sleep 2
http_proxy=http://127.0.0.1:18080 dotnet src/bin/Debug/net10.0/DataService.dll
