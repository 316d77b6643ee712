#!/bin/sh
# The stand-in serves HTTPS as the client expects (XSPManager sends account calls over https and checks the
# certificate with the default policy). This makes a self-signed certificate for IP 127.0.0.1 (xsp.cer, xsp.pvk,
# xsp.pem in ~/.config/.mono/httplistener), puts a copy where Mono's HttpListener takes it for the port
# (<port>.cer and <port>.pvk there), and adds it to Mono's trusted roots of this user (cert-sync: the legacy
# and the BTLS stores), so the client's own validation accepts it.
#   sh stubs/XspServer/make-cert.sh [port]     (default: the port of AppConfig:ServerPageName in Dalvonia/Features.xml)
set -e
port=${1:-$(sed -n 's|.*"ServerPageName" value="https://127\.0\.0\.1:\([0-9]*\)/.*|\1|p' "$(dirname "$0")/../../Dalvonia/Features.xml")}
dir=${XDG_CONFIG_HOME:-$HOME/.config}/.mono/httplistener
mkdir -p "$dir"
if [ ! -f "$dir/xsp.pem" ] || [ ! -f "$dir/xsp.pvk" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1 \
        -keyout "$dir/xsp.key" -out "$dir/xsp.pem" 2>/dev/null
    openssl rsa -in "$dir/xsp.key" -outform PVK -pvk-none -out "$dir/xsp.pvk" 2>/dev/null
    rm "$dir/xsp.key"
fi
openssl x509 -in "$dir/xsp.pem" -outform DER -out "$dir/xsp.cer"
cp "$dir/xsp.cer" "$dir/$port.cer"
cp "$dir/xsp.pvk" "$dir/$port.pvk"
cert-sync --quiet --user "$dir/xsp.pem"
echo "certificate for https://127.0.0.1:$port/ in $dir, trusted by Mono"
