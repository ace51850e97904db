#!/usr/bin/env bash
# Starts the site on http://127.0.0.1:8080: the stand-in SQL Server on the port src/Web.config names,
# fastcgi-mono-server4 serving src/, and nginx in front of it.
# Stops what it started when it ends.
cd "$(dirname "$0")" || exit 1
mkdir -p run
trap 'kill $(jobs -p) 2>/dev/null; wait' EXIT
trap 'exit 0' INT TERM
mono stubs/SqlServer/bin/SqlServer.exe "$(grep -oP 'Data Source=127.0.0.1,\K[0-9]+' src/Web.config)" &
fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9000 &
nginx -p "$PWD" -c nginx.conf &
wait -n
