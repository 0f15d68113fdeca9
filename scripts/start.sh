#!/usr/bin/env bash
# Builds and starts the application: the SQL Server stand-in (fresh database), the SMTP server,
# fastcgi-mono-server4 and nginx, serving http://127.0.0.1:8080/.
# With --background it returns once the site answers (scripts/stop.sh stops it); otherwise it waits until Ctrl-C.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run="$root/.run"
"$root/scripts/stop.sh" >/dev/null 2>&1 || true
rm -rf "$run" && mkdir -p "$run/nginx"

(cd "$root/src" && npm ci --silent --no-audit --no-fund)
dotnet build "$root/src/bralenia.csproj" -nologo -v q
dotnet build "$root/stubs/SqlServer/SqlServer.csproj" -nologo -v q -o "$run/sqlserver"

dotnet "$run/sqlserver/SqlServer.dll" 14330 "$root/src/App_Data/database.sql" > "$run/sqlserver.log" 2>&1 &
echo $! >> "$run/pids"
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$run/mail" > "$run/smtp.log" 2>&1 &
echo $! >> "$run/pids"
fastcgi-mono-server4 /applications=/:"$root/src" /socket=tcp:127.0.0.1:9000 > "$run/fastcgi.log" 2>&1 &
echo $! >> "$run/pids"
cat > "$run/nginx/nginx.conf" <<CONF
daemon off;
pid $run/nginx/nginx.pid;
error_log $run/nginx/error.log;
events { worker_connections 64; }
http {
    access_log $run/nginx/access.log;
    client_body_temp_path $run/nginx/body;
    fastcgi_temp_path $run/nginx/fastcgi;
    proxy_temp_path $run/nginx/proxy;
    uwsgi_temp_path $run/nginx/uwsgi;
    scgi_temp_path $run/nginx/scgi;
    client_max_body_size 50m;
    server {
        listen 127.0.0.1:8080;
        root $root/src;
        location / {
            fastcgi_pass 127.0.0.1:9000;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
CONF
nginx -c "$run/nginx/nginx.conf" > "$run/nginx.log" 2>&1 &
echo $! >> "$run/pids"

for i in $(seq 1 120); do
    if curl -fs -o /dev/null http://127.0.0.1:8080/Home/Login; then break; fi
    sleep 1
done
curl -fs -o /dev/null http://127.0.0.1:8080/Home/Login || { echo "the site did not answer; see $run/*.log"; exit 1; }
echo "Serving http://127.0.0.1:8080/ (mail lands in $run/mail/new/)"
if [ "${1:-}" != "--background" ]; then
    trap '"$root/scripts/stop.sh"' INT TERM EXIT
    wait
fi
