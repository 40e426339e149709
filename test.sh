#!/usr/bin/env bash
# Builds Back end and runs its tests under Mono against the stand-ins (stubs/services.sh).
set -e
cd "$(dirname "$0")"
. stubs/services.sh
start_services
export MONO_IOMAP=all BACKEND_MAILDIR="$RUN/mail"
dotnet test tests -nologo
