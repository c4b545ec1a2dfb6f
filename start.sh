#!/usr/bin/env bash
# Starts Meldevia on this machine: the cloud stand-in (stubs/CloudStandIn with its sample directory), fastcgi-mono-server4
# running GUI.Web, and nginx on 127.0.0.1 in front of it. Prints the site's address; ./stop.sh ends what this started.
set -euo pipefail
cd "$(dirname "$0")"
root="$(pwd)"; run="$root/.run/site"; port="${MELDEVIA_PORT:-8080}"
mkdir -p "$run/tmp"
dotnet build GUI.Web -nologo -v q -clp:ErrorsOnly
dotnet build stubs/CloudStandIn -nologo -v q -clp:ErrorsOnly
stubs/CloudStandIn/standin.sh start stubs/CloudStandIn/sample-directory.json 44300 "$run"
fastcgi-mono-server4 /applications=/:"$root/GUI.Web" /socket=tcp:127.0.0.1:9123 > "$run/fastcgi.log" 2>&1 &
echo $! > "$run/fastcgi.pid"
cat > "$run/nginx.conf" <<CONF
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events {}
http {
    access_log $run/access.log;
    client_body_temp_path $run/tmp/body;
    fastcgi_temp_path $run/tmp/fastcgi;
    proxy_temp_path $run/tmp/proxy;
    uwsgi_temp_path $run/tmp/uwsgi;
    scgi_temp_path $run/tmp/scgi;
    server {
        listen 127.0.0.1:$port;
        root $root/GUI.Web;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:9123;
        }
    }
}
CONF
nginx -c "$run/nginx.conf" -p "$run"
for _ in $(seq 1 150); do
    [ "$(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$port/api/meldevia/notificationhub/v1/GetUserTags")" != "000" ] && [ "$(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$port/api/meldevia/notificationhub/v1/GetUserTags")" != "502" ] && break
    sleep 1
done
echo "Meldevia is running at http://127.0.0.1:$port/"
