#!/usr/bin/env bash
# Builds Back end and runs its tests under Mono against fresh stand-ins (stubs/services.sh).
# Mono's test host now and then crashes inside the runtime (about once in thirty runs here);
# then the stand-ins start afresh and the tests run once more.
set -e -o pipefail
cd "$(dirname "$0")"
. stubs/services.sh
export MONO_IOMAP=all BACKEND_MAILDIR="$RUN/mail"

run_tests()
{
    start_services
    dotnet test tests -nologo "$@" | tee "$RUN/test.log"
}

run_tests || { grep -q "Test host process crashed" "$RUN/test.log" && stop_services && run_tests --no-build; }
