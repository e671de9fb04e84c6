#!/bin/bash
# Installs what is missing (Debian packages, NuGet), builds everything, starts MariaDB with the
# test database and the stand-in services (stubs/), and runs all the tests under Mono.
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all
export PATH="$PWD/stubs:$PATH"   # stubs/notepad.exe, the stand-in that ErrorLog.ShowCurrentLog starts

need=""
command -v mono >/dev/null || need="$need mono-complete"
command -v mysqld_safe >/dev/null || need="$need mariadb-server"
command -v openssl >/dev/null || need="$need openssl"
/usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null || need="$need python3-aiosmtpd"
if [ -n "$need" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $need
fi

if ! mysqladmin ping >/dev/null 2>&1; then
    mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
    (mysqld_safe --user=mysql >/dev/null 2>&1 &)
    for i in $(seq 60); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mysql -uroot <<'SQL'
DROP DATABASE IF EXISTS backend_test;
CREATE DATABASE backend_test;
CREATE USER IF NOT EXISTS 'backend'@'localhost' IDENTIFIED BY 'backend_pw';
CREATE USER IF NOT EXISTS 'backend'@'127.0.0.1' IDENTIFIED BY 'backend_pw';
GRANT ALL ON backend_test.* TO 'backend'@'localhost';
GRANT ALL ON backend_test.* TO 'backend'@'127.0.0.1';
SQL
mysql -uroot backend_test < ReaderUtils/schema.sql

dotnet build Backend.sln

mono stubs/bin/Debug/net48/Stubs.exe 18080 18081 > /tmp/backend-stubs.log 2>&1 &
STUBS=$!
trap 'kill $STUBS 2>/dev/null || true' EXIT
for i in $(seq 30); do grep -q "Stand-ins ready" /tmp/backend-stubs.log && break; sleep 1; done

set +e
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Debug/net48/Tests.dll -noappdomain | tee /tmp/backend-tests.log
rc=${PIPESTATUS[0]}
awk '/Total: /{gsub(",",""); for(i=1;i<=NF;i++){if($i=="Total:")t=$(i+1); if($i=="Errors:")e=$(i+1); if($i=="Failed:")f=$(i+1)}} END{print "Tests: " t-e-f " passed, " f+e " failed"}' /tmp/backend-tests.log
exit $rc
