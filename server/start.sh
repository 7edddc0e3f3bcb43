#!/usr/bin/env bash
# Starts Dovecot in the background on 127.0.0.1:$IMAP_PORT (default 10143) with the config beside this
# script, its maildirs and log under DIR (default /tmp/imapconnector-dovecot), and the user alice/secret.
# More users: add lines 'name:{PLAIN}password::::::' to DIR/passwd. Stop: kill $(cat DIR/dovecot.pid)
set -e
here=$(cd "$(dirname "$0")" && pwd)
dir=${1:-/tmp/imapconnector-dovecot}
port=${IMAP_PORT:-10143}
mkdir -p "$dir/mail" "$dir/run" "$dir/state"
chown mail:mail "$dir/mail"
[ -f "$dir/passwd" ] || echo 'alice:{PLAIN}secret::::::' > "$dir/passwd"
sed -e "s#@DIR@#$dir#g" -e "s#@PORT@#$port#g" "$here/dovecot.conf" > "$dir/dovecot.conf"
dovecot -F -c "$dir/dovecot.conf" > /dev/null 2>&1 < /dev/null &
echo $! > "$dir/dovecot.pid"
for i in $(seq 100); do
  (echo > "/dev/tcp/127.0.0.1/$port") 2> /dev/null && exit 0
  sleep 0.1
done
echo "Dovecot did not start: see $dir/dovecot.log" >&2
exit 1
