#!/usr/bin/env bash
# Builds src/ and serves it with Debian's fastcgi-mono-server4 behind nginx on 127.0.0.1:$PORT (8080).
#   bash serve.sh        build and start, in the background
#   bash serve.sh stop   stop
set -euo pipefail
cd "$(dirname "$0")"
port=${PORT:-8080}
fastcgi_port=${FASTCGI_PORT:-9000}
dir=$PWD/.serve
if [ "${1:-start}" = stop ]; then
    for pid in "$dir/nginx.pid" "$dir/mono.pid"; do
        [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null || true
        rm -f "$pid"
    done
    exit 0
fi
dotnet build src/RESTfulEngine.csproj
mkdir -p "$dir"
cat > "$dir/nginx.conf" <<CONF
user $(id -un);
pid $dir/nginx.pid;
error_log $dir/nginx-error.log;
events {}
http {
    access_log $dir/nginx-access.log;
    client_body_temp_path $dir/body;
    fastcgi_temp_path $dir/fastcgi;
    server {
        listen 127.0.0.1:$port;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$fastcgi_port;
        }
    }
}
CONF
MONO_IOMAP=all nohup fastcgi-mono-server4 /applications=/:"$PWD/src/" /socket=tcp:127.0.0.1:"$fastcgi_port" \
    > "$dir/mono.log" 2>&1 &
echo $! > "$dir/mono.pid"
nginx -c "$dir/nginx.conf" -p "$dir"
echo "Serving http://127.0.0.1:$port/ (logs in $dir)"
