#!/bin/bash
# Stand-in for the company's web server and YouTube: runs a command while stubs/Server serves them on 127.0.0.1:443.
# Usage: stubs/Server/run-with-server.sh <command...>
# The command gets SSL_CERT_FILE (trusts the server's certificate) and BRIRIFEN_SERVER_STOP_FILE
# (while that file exists the server is stopped; deleting it starts the server again).
set -u
dir="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
state="$dir/.run"
hosts="www.company.example files.company.example www.youtube.com"
mkdir -p "$state"

for name in $hosts; do
    grep -Eq "^127\.0\.0\.1([[:space:]]+[^[:space:]]+)*[[:space:]]+$name([[:space:]]|$)" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
done

if [ ! -s "$state/cert.pem" ]; then
    san="$(printf 'DNS:%s,' $hosts)"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=company.example" \
        -keyout "$state/key.pem" -out "$state/cert.pem" \
        -addext "subjectAltName=${san%,}" -addext "basicConstraints=critical,CA:true" \
        -addext "extendedKeyUsage=serverAuth" 2>/dev/null || { echo "openssl failed" >&2; exit 1; }
fi
cat "$state/cert.pem" /etc/ssl/certs/ca-certificates.crt > "$state/trust.pem" 2>/dev/null

dotnet build "$dir/Server.csproj" -nologo -v q -o "$state/bin" > "$state/build.log" 2>&1 || { cat "$state/build.log" >&2; exit 1; }

export SSL_CERT_FILE="$state/trust.pem"
export BRIRIFEN_SERVER_STOP_FILE="$state/stop"
done_file="$state/done"
rm -f "$BRIRIFEN_SERVER_STOP_FILE" "$done_file"

(
    cd "$dir"
    while [ ! -e "$done_file" ]; do
        if [ -e "$BRIRIFEN_SERVER_STOP_FILE" ]; then
            sleep 0.2
            continue
        fi
        dotnet "$state/bin/Server.dll" --urls https://127.0.0.1:443 --Logging:LogLevel:Default=Warning \
            --Kestrel:Certificates:Default:Path="$state/cert.pem" --Kestrel:Certificates:Default:KeyPath="$state/key.pem" \
            < /dev/null >> "$state/server.log" 2>&1 &
        pid=$!
        while [ ! -e "$BRIRIFEN_SERVER_STOP_FILE" ] && [ ! -e "$done_file" ] && kill -0 $pid 2>/dev/null; do
            sleep 0.2
        done
        kill $pid 2>/dev/null
        wait $pid
        sleep 0.2
    done
) &
supervisor=$!

stop_server()
{
    touch "$done_file"
    wait $supervisor
}
trap stop_server EXIT
trap 'exit 130' INT TERM

for i in $(seq 1 300); do
    (exec 3<> /dev/tcp/127.0.0.1/443) 2>/dev/null && break
    if [ $i -eq 300 ]; then
        echo "the server did not start, see $state/server.log" >&2
        exit 1
    fi
    sleep 0.2
done

"$@"
