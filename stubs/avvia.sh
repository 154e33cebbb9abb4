#!/usr/bin/env bash
# Starts the stand-ins that the tests and the examples need, on 127.0.0.1 only (run as root;
# running it again restarts them). State and received messages go to /tmp/backend-stubs.
#   SMTP  127.0.0.1:2525  stubs/posta/smtp.py (Debian's aiosmtpd), accounts in stubs/posta/utenti
#   IMAP  127.0.0.1:143   Dovecot with stubs/posta/dovecot.conf
set -euo pipefail
STUBS="$(cd "$(dirname "$0")" && pwd)"
STATO=/tmp/backend-stubs

pacchetti=(python3-aiosmtpd dovecot-imapd)
if ! dpkg -s "${pacchetti[@]}" >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${pacchetti[@]}" >/dev/null
fi

# Stop what an earlier run left.
if [ -f "$STATO/smtp.pid" ]; then kill "$(cat "$STATO/smtp.pid")" 2>/dev/null || true; fi
doveadm -c "$STUBS/posta/dovecot.conf" stop 2>/dev/null || true
sleep 1
rm -rf "$STATO"
mkdir -p "$STATO/imap"
chown nobody:nogroup "$STATO/imap"
cp "$STUBS/posta/utenti" "$STATO/utenti"

nohup /usr/bin/python3 "$STUBS/posta/smtp.py" "$STATO" "$STATO/utenti" </dev/null >"$STATO/smtp.log" 2>&1 &
echo $! >"$STATO/smtp.pid"
dovecot -c "$STUBS/posta/dovecot.conf" </dev/null >/dev/null 2>&1

# Wait until each port answers.
for porta in 2525 143; do
  for _ in $(seq 1 50); do
    (exec 3<>"/dev/tcp/127.0.0.1/$porta") 2>/dev/null && break
    sleep 0.2
  done
done
echo "stand-ins avviati (stato in $STATO)"
