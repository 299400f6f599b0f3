#!/usr/bin/env bash
# Builds ConnectIntegrationHub.WebService and serves src/ (WebService.asmx, Web.config, bin/) on 127.0.0.1
# through nginx in front of fastcgi-mono-server4. The stand-in CRM orgs live in $CRM_STANDIN_FOLDER.
#   ./service.sh start   build, start the host, print its address
#   ./service.sh stop    stop what start started, by pid
#   ./service.sh test    build, start with a fresh stand-in folder, run the tests, stop
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD
run=$root/.run
port=${PORT:-8080}
fastcgi_port=${FASTCGI_PORT:-9000}
export CRM_STANDIN_FOLDER=${CRM_STANDIN_FOLDER:-$run/orgs}
export WEBSERVICE_URL=http://127.0.0.1:$port/WebService.asmx

start() {
    dotnet build src -nologo -v q
    mkdir -p "$run/tmp" "$CRM_STANDIN_FOLDER"
    fastcgi-mono-server4 /applications=/:"$root/src" /socket=tcp:127.0.0.1:$fastcgi_port > "$run/fastcgi.log" 2>&1 &
    echo $! > "$run/fastcgi.pid"
    cat > "$run/nginx.conf" <<CONF
daemon off;
worker_processes 1;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events {}
http {
    access_log off;
    client_body_temp_path $run/tmp;
    fastcgi_temp_path $run/tmp;
    server {
        listen 127.0.0.1:$port;
        root $root/src;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass 127.0.0.1:$fastcgi_port;
        }
    }
}
CONF
    nginx -c "$run/nginx.conf" -p "$run" > "$run/nginx.log" 2>&1 &
    echo $! > "$run/nginx.master.pid"
    for _ in $(seq 60); do
        curl -sf -o /dev/null "$WEBSERVICE_URL" && break
        sleep 1
    done
    curl -sf -o /dev/null "$WEBSERVICE_URL" || { stop; echo "the host did not start: see $run/*.log" >&2; return 1; }
    echo "$WEBSERVICE_URL (stand-in orgs in $CRM_STANDIN_FOLDER)"
}

stop() {
    for name in nginx.master fastcgi; do
        [ -f "$run/$name.pid" ] && kill "$(cat "$run/$name.pid")" 2>/dev/null || true
        rm -f "$run/$name.pid"
    done
}

case "${1:-}" in
    start) start ;;
    stop) stop ;;
    test)
        export CRM_STANDIN_FOLDER=$(mktemp -d)
        start
        trap 'stop; rm -rf "$CRM_STANDIN_FOLDER"' EXIT
        dotnet test tests -nologo
        ;;
    *) echo "usage: $0 start|stop|test" >&2; exit 2 ;;
esac
