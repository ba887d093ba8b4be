#!/usr/bin/env bash
# Set-up of SPAgent's machine, for a user and for CI, safe to run twice: installs the Debian packages, starts
# MariaDB with the schema and the user of SPAConfig.json, Redis, CUPS with the printer stand-in (stubs/printer),
# and the concat and job-system stand-in (stubs/SPServices).
set -euo pipefail
cd "$(dirname "$0")"
cfg() { sed -n "s/.*\"$1\": *\"\([^\"]*\)\".*/\1/p" "${2:-src/SPAgent/SPAConfig.json}"; }
up() { (exec 3<>"/dev/tcp/localhost/$1") 2>/dev/null; }
wait_up() { for i in $(seq 60); do up "$1" && return; sleep 1; done; echo "nothing answers on port $1" >&2; return 1; }

packages="mono-complete mariadb-server redis-server cups-daemon cups-client"
if ! dpkg -s $packages > /dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages > /dev/null
fi

up 3306 || service mariadb start
wait_up 3306
mariadb -e "CREATE DATABASE IF NOT EXISTS $(cfg dbDatabase);
    CREATE USER IF NOT EXISTS '$(cfg dbUid)'@'localhost' IDENTIFIED BY '$(cfg dbPwd)';
    GRANT ALL ON $(cfg dbDatabase).* TO '$(cfg dbUid)'@'localhost';"
mariadb "$(cfg dbDatabase)" < src/SPAgent/schema.sql

up 6379 || redis-server --daemonize yes --dir /tmp > /dev/null

# the printer: a CUPS queue named as printers.json's driver, whose jobs land in /var/spool/spagent/ps
install -m 0700 stubs/printer/spfile /usr/lib/cups/backend/spfile
up 631 || service cups start
wait_up 631
lpadmin -p "$(cfg driver src/SPAgent/printers.json)" -E -v spfile:/var/spool/spagent/ps -P stubs/printer/spagent.ppd 2> /dev/null

services=$(cfg apiUrlConcat | sed 's|.*:\([0-9]*\)/.*|\1|')
if ! up "$services"; then
    dotnet build stubs/SPServices -v q -nologo
    (cd src/SPAgent && nohup mono ../../stubs/SPServices/bin/Debug/net48/SPServices.exe > /tmp/spservices.log 2>&1 &)
fi
wait_up 6379
wait_up "$services"
