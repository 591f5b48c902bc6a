#!/usr/bin/env bash
# Installs what the site needs, builds it and starts it on http://127.0.0.1:8080/:
# the SQL Server stand-in, Mono's FastCGI server with the site, and nginx in front.
# Stops all that it started when it is stopped.
set -e
cd "$(dirname "$0")"
missing=""
for package in mono-complete mono-fastcgi-server4 nginx; do
    dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi
dotnet build src/ProductWeb.csproj
dotnet build stubs/SqlServer/SqlServer.csproj

pids=()
trap 'kill "${pids[@]}" 2>/dev/null; wait' EXIT
trap 'exit 143' INT TERM
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll src/App_Data/ProductDB.sql & pids+=($!)
until (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null; do sleep 0.2; done
fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9000 & pids+=($!)
nginx -p "$PWD" -c nginx.conf -g 'daemon off;' & pids+=($!)
echo "http://127.0.0.1:8080/"
wait
