#!/usr/bin/env bash
# 构建 src/，再以 fastcgi-mono-server4 承载处理程序，nginx 在 127.0.0.1:$PORT 上把请求转给它。
# PORT：nginx 的端口，默认 8080；FASTCGI_PORT：FastCGI 的端口，默认 PORT+1。停止本脚本即停止两个服务。
set -eu
root=$(cd "$(dirname "$0")" && pwd)
PORT=${PORT:-8080}
FASTCGI_PORT=${FASTCGI_PORT:-$((PORT + 1))}

dotnet build "$root/src/VirtualDestop.csproj" -nologo -v q

tmp=$(mktemp -d)
chmod 755 "$tmp"
pids=()
stop() { set +e; kill "${pids[@]}" 2>/dev/null; wait; rm -rf "$tmp"; }
trap stop EXIT
trap 'exit 0' INT TERM

MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$root/src/" /socket=tcp:127.0.0.1:"$FASTCGI_PORT" &
pids+=($!)

cat > "$tmp/nginx.conf" <<CONF
daemon off;
pid $tmp/nginx.pid;
error_log $tmp/error.log;
events {}
http {
    access_log off;
    client_body_temp_path $tmp/body;
    fastcgi_temp_path $tmp/fastcgi;
    server {
        listen 127.0.0.1:$PORT;
        root $root/src;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass 127.0.0.1:$FASTCGI_PORT;
        }
    }
}
CONF
nginx -p "$tmp" -c "$tmp/nginx.conf" -e "$tmp/error.log" &
pids+=($!)
wait -n
