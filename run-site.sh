#!/bin/sh
# Starts the example site: fastcgi-mono-server4 for example/ on a unix socket and nginx on
# 127.0.0.1:PORT (default 8080) in front of it. Stays in the foreground; stops both when it ends.
# Usage: ./run-site.sh [port]
set -e
PORT="${1:-8080}"
ROOT="$(cd "$(dirname "$0")" && pwd)"
SITE="$ROOT/example"
RUN="$(mktemp -d /tmp/aspnetchat-site.XXXXXX)"
chmod 755 "$RUN"
mkdir -p "$RUN/temp"

if [ ! -f "$SITE/bin/BrasaLor.dll" ]; then
    dotnet build "$ROOT/ASPNETChat.sln" >&2
fi

USER_LINE=""
if [ "$(id -u)" = "0" ]; then
    USER_LINE="user root root;"
fi

cat > "$RUN/nginx.conf" <<CONF
$USER_LINE
daemon off;
worker_processes 1;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events { worker_connections 256; }
http {
    access_log off;
    client_body_temp_path $RUN/temp/body;
    fastcgi_temp_path $RUN/temp/fastcgi;
    proxy_temp_path $RUN/temp/proxy;
    uwsgi_temp_path $RUN/temp/uwsgi;
    scgi_temp_path $RUN/temp/scgi;
    server {
        listen 127.0.0.1:$PORT;
        root $SITE;
        index Default.aspx;
        location / {
            fastcgi_pass unix:$RUN/fastcgi.sock;
            fastcgi_read_timeout 120s;
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
        }
    }
}
CONF

FCGI_PID=""
NGINX_PID=""
stop() {
    trap - EXIT INT TERM
    [ -n "$NGINX_PID" ] && kill "$NGINX_PID" 2>/dev/null || true
    [ -n "$FCGI_PID" ] && kill "$FCGI_PID" 2>/dev/null || true
    wait 2>/dev/null || true
    rm -rf "$RUN"
}
trap stop EXIT
trap 'exit 143' TERM
trap 'exit 130' INT

fastcgi-mono-server4 /applications=/:"$SITE" /socket=unix:"$RUN/fastcgi.sock" &
FCGI_PID=$!
nginx -e "$RUN/nginx-error.log" -p "$RUN" -c "$RUN/nginx.conf" &
NGINX_PID=$!
echo "Example site on http://127.0.0.1:$PORT/Default.aspx (Ctrl+C stops it)"
wait
