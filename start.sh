#!/usr/bin/env bash
# Starts the site at http://127.0.0.1:8080/: the SQL Server stand-in on a fresh database made from
# db/, the FastCGI server on src/ and nginx in front of it. Ctrl-C stops all three.
# Usage: ./start.sh [DBFILE]   (default /tmp/sms.db, made anew)
cd "$(dirname "$0")"
db=${1:-/tmp/sms.db}
rm -f "$db"
trap 'kill $(jobs -p) 2>/dev/null' EXIT
trap exit INT TERM
python3 stubs/sqlserver.py "$(sed -n 's/.*127\.0\.0\.1,\([0-9]*\).*/\1/p' src/Web.config)" "$db" db/schema.sql db/sample.sql &
fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9000 &
nginx -c "$PWD/nginx.conf" -e stderr &
wait
