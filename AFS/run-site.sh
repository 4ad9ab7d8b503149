#!/usr/bin/env bash
# Starts the AFS site at http://127.0.0.1:PORT/afs/ : PostgreSQL with the schema, fastcgi-mono-server4 behind nginx.
#   run-site.sh [start] [SITE_DIR] [PORT]   (defaults: AFS/site, 8080)
#   run-site.sh stop [PORT]
# Its files (nginx.conf, logs, pids) are in /tmp/afs-site-PORT.
set -e
here=$(cd "$(dirname "$0")" && pwd)
action=start
case "$1" in start|stop) action=$1; shift;; esac
if [ "$action" = stop ]; then
  run=/tmp/afs-site-${1:-8080}
  [ -f "$run/nginx.pid" ] && kill "$(cat "$run/nginx.pid")" 2>/dev/null || true
  [ -f "$run/fastcgi.pid" ] && kill -- -"$(cat "$run/fastcgi.pid")" 2>/dev/null || kill "$(cat "$run/fastcgi.pid")" 2>/dev/null || true
  exit 0
fi
site=$(cd "${1:-$here/site}" && pwd)
port=${2:-8080}
fcgi=$((port + 1000))
run=/tmp/afs-site-$port
mkdir -p "$run/tmp"
"$here/db-setup.sh" >/dev/null
cat > "$run/nginx.conf" <<CONF
daemon on;
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
  access_log $run/access.log;
  client_max_body_size 1024m;
  client_body_temp_path $run/tmp;
  fastcgi_temp_path $run/tmp;
  server {
    listen 127.0.0.1:$port;
    location /afs {
      # a folder URL is refused, as IIS does with folder browsing off
      if (\$uri ~ /\$) { return 403; }
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME $site\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:$fcgi;
    }
  }
}
CONF
export MONO_IOMAP=all
setsid fastcgi-mono-server4 /applications=/afs:"$site" /socket=tcp:127.0.0.1:$fcgi > "$run/fastcgi.log" 2>&1 < /dev/null &
echo $! > "$run/fastcgi.pid"
nginx -p "$run" -c "$run/nginx.conf"
for i in $(seq 60); do
  code=$(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$port/afs/Testing.aspx" || true)
  [ "$code" = 200 ] && { echo "AFS site at http://127.0.0.1:$port/afs/"; exit 0; }
  sleep 1
done
echo "AFS site did not answer; see $run" >&2
exit 1
