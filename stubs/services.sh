# Starts the stand-ins that Back end's settings point at, on 127.0.0.1 and the ports that src/web.config
# and src/app_data name: the SQL Server stand-in (stubs/sqlserver) on 14330, slapd with the seed directory
# (stubs/ldap) on 13890 and the SMTP server (python3-aiosmtpd, into the maildir $RUN/mail) on 12525.
# Source it, then call start_services; they stop when the calling shell exits.
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
RUN=$ROOT/.run
PIDS=()

stop_services()
{
    [ -f "$RUN/slapd.pid" ] && kill "$(cat "$RUN/slapd.pid")" 2>/dev/null
    for pid in "${PIDS[@]}"; do kill "$pid" 2>/dev/null; done
    wait 2>/dev/null
    return 0
}

wait_port()
{
    for _ in $(seq 100); do
        (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        sleep 0.1
    done
    echo "nothing answers on 127.0.0.1:$1" >&2
    return 1
}

start_services()
{
    rm -rf "$RUN" && mkdir -p "$RUN/ldap-example" "$RUN/ldap-branch"
    trap stop_services EXIT
    trap "exit 130" INT TERM
    dotnet build "$ROOT/stubs/sqlserver" -v q -nologo > "$RUN/sqlserver-build.log" || { cat "$RUN/sqlserver-build.log"; return 1; }
    mono "$ROOT/stubs/sqlserver/bin/SqlServerStandIn.exe" 14330 "$ROOT/db/schema.sql" "$RUN/backend.db" > "$RUN/sqlserver.log" 2>&1 &
    PIDS+=($!)
    sed -e "s|@STUBS@|$ROOT/stubs|g" -e "s|@RUN@|$RUN|g" "$ROOT/stubs/ldap/slapd.conf" > "$RUN/slapd.conf"
    slapadd -f "$RUN/slapd.conf" -b dc=example,dc=com -l "$ROOT/stubs/ldap/example.ldif" -q
    slapadd -f "$RUN/slapd.conf" -b dc=branch,dc=example,dc=org -l "$ROOT/stubs/ldap/branch.ldif" -q
    slapd -f "$RUN/slapd.conf" -h ldap://127.0.0.1:13890/
    /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:12525 -c aiosmtpd.handlers.Mailbox "$RUN/mail" > "$RUN/smtp.log" 2>&1 &
    PIDS+=($!)
    wait_port 14330 && wait_port 13890 && wait_port 12525
}
