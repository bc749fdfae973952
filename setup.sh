#!/usr/bin/env bash
# Makes this machine ready for the server: installs Mono and MariaDB where they are missing,
# starts MariaDB, loads the schema of FlutterNetwork, creates the server's database account
# (App.config) and starts the SMTP stand-in of stubs/ on 127.0.0.1:2525.
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v mono >/dev/null || ! command -v mariadb >/dev/null || [ ! -e /usr/lib/libgdiplus.so ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete libgdiplus mariadb-server
fi

service mariadb start
mariadb < db/schema.sql
mariadb -e "CREATE USER IF NOT EXISTS 'prime_server'@'localhost' IDENTIFIED BY 'prime_server';
            GRANT ALL PRIVILEGES ON FlutterNetwork.* TO 'prime_server'@'localhost';"

# A stand-in started from another checkout would keep the mail in its own stubs/mailbox/, so the
# one that the last run started (its id is kept in PIDFILE) is stopped first.
PIDFILE="${TMPDIR:-/tmp}/prime_server_smtp.pid"
if [ -f "$PIDFILE" ]; then kill "$(cat "$PIDFILE")" 2>/dev/null && sleep 0.5 || true; fi
nohup python3 stubs/smtp_server.py >/dev/null 2>&1 &
echo $! > "$PIDFILE"
for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/2525) 2>/dev/null && break; sleep 0.1; done
