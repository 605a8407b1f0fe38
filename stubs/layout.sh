#!/bin/bash
# Stand-in for the shipped program folder: lays out, beside the built SCADAOps.exe in APP, what Manager.cs
# runs there, from this Debian machine: pgsql/bin/{initdb,pg_ctl,psql}.exe linked to Debian's PostgreSQL,
# runtime/bin/java.exe linked to the installed Java, and the gateway stand-in (GatewayMain.java) as a jar
# in gateway/lib. With PORT and DBPORT it also writes the Site/ that `install user PORT DBPORT` writes for a
# dedicated database (install itself stops at its NTFS check here).
# usage: stubs/layout.sh APP [PORT DBPORT]
set -e
app=$(readlink -f "$1")
pg=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)
mkdir -p "$app/pgsql/bin" "$app/runtime/bin" "$app/gateway/lib"
for tool in initdb pg_ctl psql; do ln -sfn "$pg/$tool" "$app/pgsql/bin/$tool.exe"; done
ln -sfn "$(readlink -f "$(command -v java)")" "$app/runtime/bin/java.exe"
classes=$(mktemp -d)
javac -d "$classes" "$(dirname "$0")/GatewayMain.java"
jar cf "$app/gateway/lib/gateway.jar" -C "$classes" .
rm -rf "$classes"
if [ -n "$3" ]; then
    site="$app/Site"; umask 077
    mkdir -m 700 "$site"
    printf '{"ServiceMode":false,"Dedicated":true,"Port":%d,"DatabasePort":%d}' "$2" "$3" > "$site/settings.json"
    od -An -N32 -tx1 /dev/urandom | tr -d ' \n' | tr a-f A-F > "$site/database.password"
    printf '{"jdbcUrl":"jdbc:postgresql://127.0.0.1:%d/scadaops","databaseUser":"scadaops","databasePasswordFile":"%s","http":{"host":"127.0.0.1","port":%d,"tls":{"selfSigned":true,"hostnames":["localhost"]}}}' \
        "$3" "$site/database.password" "$2" > "$site/setup.json"
fi
