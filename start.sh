#!/usr/bin/env bash
# Builds Back end and serves src/ as its web application at http://127.0.0.1:8080/ through nginx and
# mono-fastcgi-server4, with the stand-ins of stubs/services.sh; Ctrl+C stops them all.
set -e
cd "$(dirname "$0")"
. stubs/services.sh
dotnet build src -nologo -v q
start_services
export MONO_IOMAP=all
fastcgi-mono-server4 /applications=/:"$ROOT/src" /socket=tcp:127.0.0.1:9000 > "$RUN/fastcgi.log" 2>&1 &
PIDS+=($!)
sed -e "s|@RUN@|$RUN|g" -e "s|@ROOT@|$ROOT|g" nginx.conf > "$RUN/nginx.conf"
nginx -e "$RUN/nginx-error.log" -p "$RUN" -c "$RUN/nginx.conf" &
PIDS+=($!)
wait_port 9000 && wait_port 8080
echo "Back end runs at http://127.0.0.1:8080/ - Ctrl+C stops it"
wait
