#!/usr/bin/env bash
# Installs what is missing, starts MariaDB, loads the schema and brings up the stand-ins, then
#   bash run.sh test    builds and runs the tests (on a fresh database backend_test)
#   bash run.sh start   starts the back end on the database backend (Ctrl-C stops it)
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

if ! dpkg -s mono-devel mariadb-server python3-aiosmtpd >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel mariadb-server python3-aiosmtpd
fi
service mariadb start
db=backend
if [ "$1" = test ]; then
    db=backend_test
    mariadb -e "DROP DATABASE IF EXISTS $db"
fi
mariadb -e "CREATE DATABASE IF NOT EXISTS $db; CREATE USER IF NOT EXISTS 'backend'@'%' IDENTIFIED BY 'backend'; GRANT ALL ON $db.* TO 'backend'@'%'"
mariadb $db < db/schema.sql

mkdir -p /tmp/backend
dotnet build stubs -v q
trap 'kill $(jobs -p) 2>/dev/null' EXIT
mono stubs/bin/Debug/net48/Stubs.exe 8090 LAB01:lab01pass LAB02: 'LAB03:lab&03+pass=%' > /tmp/backend/stubs.log 2>&1 &
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:8025 -c aiosmtpd.handlers.Mailbox /tmp/backend/mail > /tmp/backend/smtp.log 2>&1 &
for port in 8090 8025; do
    for i in $(seq 100); do (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
done

if [ "$1" = test ]; then
    dotnet test tests
else
    dotnet build src -v q
    mono src/bin/Debug/net48/BackEnd.exe
fi
