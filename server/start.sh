#!/usr/bin/env bash
# Starts Dovecot in the background on 127.0.0.1:$IMAP_PORT (default 10143; STARTTLS offered) and, with
# TLS on connect, :$IMAP_TLS_PORT (default 10993; a self-signed certificate), with the config beside this
# script, its maildirs and log under DIR (default /tmp/imapconnector-dovecot), and the user alice/secret.
# More users: add lines 'name:{PLAIN}password::::::' to DIR/passwd. Stop: kill $(cat DIR/dovecot.pid)
set -e
here=$(cd "$(dirname "$0")" && pwd)
dir=${1:-/tmp/imapconnector-dovecot}
port=${IMAP_PORT:-10143}
tls_port=${IMAP_TLS_PORT:-10993}
mkdir -p "$dir/mail" "$dir/run" "$dir/state"
chown mail:mail "$dir/mail"
[ -f "$dir/passwd" ] || echo 'alice:{PLAIN}secret::::::' > "$dir/passwd"
[ -f "$dir/cert.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost -keyout "$dir/key.pem" -out "$dir/cert.pem" 2> /dev/null
sed -e "s#@DIR@#$dir#g" -e "s#@PORT@#$port#g" -e "s#@TLS_PORT@#$tls_port#g" "$here/dovecot.conf" > "$dir/dovecot.conf"
dovecot -F -c "$dir/dovecot.conf" > /dev/null 2>&1 < /dev/null &
echo $! > "$dir/dovecot.pid"
for i in $(seq 100); do
  (echo > "/dev/tcp/127.0.0.1/$port") 2> /dev/null && exit 0
  sleep 0.1
done
echo "Dovecot did not start: see $dir/dovecot.log" >&2
exit 1
