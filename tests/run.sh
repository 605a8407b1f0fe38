#!/bin/bash
# Builds SCADAOps.exe and runs it under Mono the way its users run it, checking what it wrote.
# Run as root (the host and service jobs then run as the postgres user) or as any user but root.
cd "$(dirname "$0")/.." || exit 1
dotnet build SCADAOps.csproj -c Release -o out -nologo -v q || exit 1
work=$(mktemp -d) passed=0 failed=0
chmod 755 "$work"
trap 'kill $xvfb 2>/dev/null; rm -rf "$work"' EXIT
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
check() { if eval "$2"; then passed=$((passed + 1)); echo "ok   $1"; else failed=$((failed + 1)); echo "FAIL $1"; fi; }
wait_for() { for _ in $(seq $((2 * $2))); do [ -e "$1" ] && return 0; sleep 0.5; done; return 1; }
free_port() { local p; while p=$((20000 + RANDOM % 20000)); ss -Hltn "sport = :$p" | grep -q .; do :; done; echo $p; }
# app NAME [PORT DBPORT]: a copy of the built program; with ports, laid out and installed for a dedicated database
app() {
    dir=$work/$1; cp -r out "$dir"
    if [ -n "$2" ]; then stubs/layout.sh "$dir" "$2" "$3"; [ "$(id -u)" = 0 ] && chown -R postgres "$dir"; else mkdir "$dir/Site"; fi
}
scadaops() { mono "$dir/SCADAOps.exe" "$@" >/dev/null 2>&1; }
logged() { grep -qF "$1" "$dir/Site/setup.log"; }
port=$(free_port) dbport=$(free_port)

app unknown
scadaops frobnicate
check "unknown job exits 2" '[ $? = 2 ]'

echo secret > "$work/password"; : > "$work/empty"
refuse() {
    app "install$1"; shift; local message=$1; shift
    scadaops install "$@"
    check "install $* refuses: $message" '[ $? = 1 ] && logged "$message" && [ ! -e "$dir/Site/settings.json" ]'
}
refuse 1 "ArgumentOutOfRangeException" user 80 "$dbport"
refuse 2 "The ports must differ." user "$port" "$port"
refuse 3 "Invalid database host, name or role." user "$port" "$dbport" 127.0.0.1 "bad;name" scadaops "$work/password"
refuse 4 "Expected one line in the database password file." user "$port" "$dbport" 127.0.0.1 scadaops scadaops "$work/empty"
refuse 5 "Install on local NTFS." user "$port" "$dbport"

app service
printf '{"ServiceMode":true,"Dedicated":true,"Port":%d,"DatabasePort":%d}' "$port" "$dbport" > "$dir/Site/settings.json"
for job in start stop remove; do
    scadaops $job
    check "$job refuses another installation's service" '[ $? = 1 ] && [ $(grep -c "Refusing to manage another installation'"'"'s service." "$dir/Site/setup.log") = 1 ]'
    rm "$dir/Site/setup.log"
done

app start
printf '{"ServiceMode":false,"Dedicated":true,"Port":%d,"DatabasePort":%d}' "$port" "$dbport" > "$dir/Site/settings.json"
scadaops start
check "start reports the host's failure without a cluster" '[ $? = 1 ] && [ -e "$dir/Site/failed" ] && logged "Missing dedicated PostgreSQL cluster." && logged "Startup failed."'

app open; rmdir "$dir/Site"
if [ -z "$DISPLAY" ]; then Xvfb :57 -nolisten tcp & xvfb=$!; export DISPLAY=:57; sleep 1; fi
scadaops open & pid=$!
window=$(timeout 60 xdotool search --sync --name '^SCADAOps$' | head -1)
[ -n "$window" ] && xdotool windowfocus --sync "$window" key Return
wait $pid
check "open without an installation shows its error box" '[ $? = 1 ] && [ -n "$window" ]'

app host "$port" "$dbport"
site=$dir/Site password=$(cat "$site/database.password")
host() { rm -f "$site/stop"; (cd "$work"; as_pg mono "$dir/SCADAOps.exe" host >/dev/null 2>&1) & pid=$!; wait_for "$site/ready" 120; }
stopped() { ! wait_for "$site/ready" 0 && [ ! -e "$site/database/postmaster.pid" ] && ! pgrep -f "$dir/gateway" >/dev/null; }
host
check "host on a fresh site: cluster, role, database, setup and ready" '[ -e "$site/ready" ] && [ -s "$site/operator/web-admin.password" ] &&
    [ ! -e "$site/setup.json" ] && [ ! -e "$site/database.password" ] &&
    PGPASSWORD=$password psql -X -w -h 127.0.0.1 -p "$dbport" -U scadaops -d scadaops -tAc "SELECT current_user" | grep -qx scadaops'
admin=$(cat "$site/operator/web-admin.password")
touch "$site/stop"; wait $pid
check "Site/stop ends the host and stops gateway and cluster" '[ $? = 0 ] && stopped'
host
check "host on an installed site is ready again without setup" '[ -e "$site/ready" ] && [ "$(cat "$site/operator/web-admin.password")" = "$admin" ]'
touch "$site/stop"; wait $pid

rm -f "$site/stop"
(cd "$dir"; as_pg mono-service --no-daemon -l:"$dir/service.pid" SCADAOps.exe service >/dev/null 2>&1) & pid=$!
wait_for "$site/ready" 120 && wait_for "$dir/service.pid" 10; ready=$?
kill -TERM "$(cat "$dir/service.pid")"; wait $pid
check "service under mono-service reaches ready and stops on TERM" '[ $ready = 0 ] && stopped'

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
