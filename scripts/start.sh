#!/usr/bin/env bash
# Starts the IPN Server with its stand-ins, each on 127.0.0.1: the SQL Server stand-in (14330), an SMTP
# stand-in writing a maildir (2525), the PayPal stand-in (8081), the Authentication Server stand-in (8082),
# then mono-fastcgi-server4 (9000) behind nginx (8080) serving IpnServer/src/IpnServer.
# A new database is installed and configured by the library's example.
# Their files and logs go to RUN_DIR (default .run); scripts/stop.sh stops them.
set -eu
cd "$(dirname "$0")/.."
root=$(pwd)
run=$(mkdir -p "${RUN_DIR:-.run}" && cd "${RUN_DIR:-.run}" && pwd)
app=$root/IpnServer/src/IpnServer

wait_port() {
    for _ in $(seq 1 100); do
        (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        sleep 0.2
    done
    echo "nothing listens on port $1" >&2; return 1
}
start() {  # name, command...
    local name=$1; shift
    "$@" >"$run/$name.log" 2>&1 &
    echo $! >"$run/$name.pid"
}

[ -f "$app/bin/IpnServer.dll" ] || dotnet build InfralutionIpnServer.slnx -nologo -v q
start sqlserver /usr/bin/python3 stubs/sqlserver/sqlserver.py 14330 "$run/db"
start smtp /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$run/mail"
start paypal /usr/bin/python3 stubs/paypal/paypal.py 8081 http://127.0.0.1:8080/Default.aspx
start authserver /usr/bin/python3 stubs/authserver/authserver.py 8082 "$run/authserver"
wait_port 14330
if [ ! -f "$run/db/IpnServer.sqlite" ]; then
    mono InfralutionLicensingData/examples/ConfigureServer/bin/Debug/net48/ConfigureServer.exe \
        "Server=127.0.0.1,14330;Database=IpnServer;User Id=sa;Password=stand-in" IPN \
        InfralutionLicensingData/examples/ConfigureServer/Configure.xml >"$run/configure.log"
fi
mkdir -p "$app/logs"
start fastcgi fastcgi-mono-server4 /applications=/:"$app" /socket=tcp:127.0.0.1:9000 /printlog
cat >"$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.pid.nginx;
error_log $run/nginx-error.log;
events {}
http {
    access_log $run/nginx-access.log;
    client_body_temp_path $run/nginx-tmp;
    fastcgi_temp_path $run/nginx-tmp;
    server {
        listen 127.0.0.1:8080;
        root $app;
        location / {
            index Default.aspx;
            fastcgi_index Default.aspx;
            fastcgi_pass 127.0.0.1:9000;
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
        }
    }
}
CONF
start nginx nginx -c "$run/nginx.conf" -p "$run"
wait_port 2525; wait_port 8081; wait_port 8082; wait_port 9000; wait_port 8080
# the first request compiles the page
for _ in $(seq 1 120); do
    curl -sf -o /dev/null http://127.0.0.1:8080/Default.aspx && { echo "IPN Server on http://127.0.0.1:8080/Default.aspx"; exit 0; }
    sleep 1
done
echo "the IPN Server did not answer; see $run/*.log" >&2; exit 1
