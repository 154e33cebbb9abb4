#!/usr/bin/env bash
# Starts the stand-ins that the tests and the examples need, on 127.0.0.1 only (run as root;
# running it again restarts them). State and received messages go to /tmp/backend-stubs.
#   SMTP  127.0.0.1:2525  stubs/posta/smtp.py (Debian's aiosmtpd), accounts in stubs/posta/utenti
#   IMAP  127.0.0.1:143   Dovecot with stubs/posta/dovecot.conf
#   HTTPS 127.0.0.1:443   stubs/https (the third-party REST hosts that the code names, mapped to
#                         127.0.0.1 in /etc/hosts, with a certificate from a local CA that the machine trusts)
set -euo pipefail
STUBS="$(cd "$(dirname "$0")" && pwd)"
STATO=/tmp/backend-stubs
TLS=/var/lib/backend-stubs
HOSTS="clienti.documentipostali.it rest.multidialogo.it rest-stage.multidialogo.it smtp.gmail.com accounts.google.com oauth2.googleapis.com login.microsoftonline.com graph.microsoft.com"

pacchetti=(python3-aiosmtpd dovecot-imapd openssl ca-certificates)
if ! dpkg -s "${pacchetti[@]}" >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${pacchetti[@]}" >/dev/null
fi

# The hosts that the code names point at this machine.
grep -q "# backend-stubs" /etc/hosts || echo "127.0.0.1 $HOSTS # backend-stubs" >>/etc/hosts

# A local CA, trusted by the machine, and a server certificate for those hosts (made once).
if [ ! -f "$TLS/server.pem" ]; then
  mkdir -p "$TLS"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Backend stand-in CA" \
    -keyout "$TLS/ca.key" -out "$TLS/ca.pem" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=backend-stubs" -keyout "$TLS/server.key" -out "$TLS/server.csr" 2>/dev/null
  printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\n' "$(printf 'DNS:%s,' $HOSTS)IP:127.0.0.1" >"$TLS/ext.cnf"
  openssl x509 -req -in "$TLS/server.csr" -CA "$TLS/ca.pem" -CAkey "$TLS/ca.key" -CAcreateserial -days 3650 \
    -extfile "$TLS/ext.cnf" -out "$TLS/server.pem" 2>/dev/null
  cp "$TLS/ca.pem" /usr/local/share/ca-certificates/backend-stubs.crt
  update-ca-certificates >/dev/null
fi

# Stop what an earlier run left.
if [ -f "$STATO/https.pid" ]; then kill "$(cat "$STATO/https.pid")" 2>/dev/null || true; fi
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
dotnet build "$STUBS/https/ServizioHttps.csproj" -c Release -o "$STATO/https" >"$STATO/https-build.log" 2>&1
nohup dotnet "$STATO/https/ServizioHttps.dll" "$TLS/server.pem" "$TLS/server.key" "$STATO" \
  --contentRoot "$STATO/https" </dev/null >"$STATO/https.log" 2>&1 &
echo $! >"$STATO/https.pid"

# Wait until each port answers.
for porta in 2525 143 443; do
  for _ in $(seq 1 50); do
    (exec 3<>"/dev/tcp/127.0.0.1/$porta") 2>/dev/null && break
    sleep 0.2
  done
done
echo "stand-ins avviati (stato in $STATO)"
