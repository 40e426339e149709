#!/usr/bin/env bash
# Builds Back end and serves src/ as its web application at http://127.0.0.1:8080/ through nginx and
# mono-fastcgi-server4, with the stand-ins of stubs/services.sh; Ctrl+C stops them all.
set -e
cd "$(dirname "$0")"
. stubs/services.sh
dotnet build src -nologo -v q
start_services
export MONO_IOMAP=all
# Mono's LDAP client, behind System.DirectoryServices, now and then throws from a connection's finalizer,
# which ends the host; a copy of the host whose .exe.config sets legacyUnhandledExceptionPolicy goes on.
# Closing one can also abort Mono itself, so the host starts again whenever it ends, in .run/ for its crash files.
HOST=/usr/lib/mono/4.5/fastcgi-mono-server4.exe
cp "$HOST" "$RUN/"
sed 's|</configuration>|<runtime><legacyUnhandledExceptionPolicy enabled="1" /></runtime></configuration>|' "$HOST.config" > "$RUN/fastcgi-mono-server4.exe.config"
(cd "$RUN"; trap 'kill $!; exit' TERM; while :; do mono "$RUN/fastcgi-mono-server4.exe" /applications=/:"$ROOT/src" /socket=tcp:127.0.0.1:9000 >> "$RUN/fastcgi.log" 2>&1 & wait $! || :; done) &
PIDS+=($!)
sed -e "s|@RUN@|$RUN|g" -e "s|@ROOT@|$ROOT|g" nginx.conf > "$RUN/nginx.conf"
nginx -e "$RUN/nginx-error.log" -p "$RUN" -c "$RUN/nginx.conf" &
PIDS+=($!)
wait_port 9000 && wait_port 8080
echo "Back end runs at http://127.0.0.1:8080/ - Ctrl+C stops it"
wait
