#!/usr/bin/env bash
# Starts the stand-ins that the tests and the examples need, on 127.0.0.1 only (run as root;
# running it again restarts them). State and received messages go to /tmp/backend-stubs.
#   SMTP  127.0.0.1:2525  stubs/posta/smtp.py (Debian's aiosmtpd), accounts in stubs/posta/utenti
#         127.0.0.1:587   the same with STARTTLS and XOAUTH2 (smtp.gmail.com)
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

# A local CA, trusted by the machine, with its (empty) revocation list, and a server certificate for
# those hosts (made once). The HTTPS stand-in serves the list at http://127.0.0.1/ca.crl, where the
# certificate points, for clients that check revocation (MailKit does). Each CA gets its own name, so a
# revocation list cached for an earlier one is never taken for its own.
if [ ! -f "$TLS/ca.crl" ]; then
  rm -rf "$TLS" && mkdir -p "$TLS"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Backend stand-in CA $(date +%s)" \
    -keyout "$TLS/ca.key" -out "$TLS/ca.pem" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=backend-stubs" -keyout "$TLS/server.key" -out "$TLS/server.csr" 2>/dev/null
  printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\ncrlDistributionPoints=URI:http://127.0.0.1/ca.crl\n' \
    "$(printf 'DNS:%s,' $HOSTS)IP:127.0.0.1" >"$TLS/ext.cnf"
  openssl x509 -req -in "$TLS/server.csr" -CA "$TLS/ca.pem" -CAkey "$TLS/ca.key" -CAcreateserial -days 3650 \
    -extfile "$TLS/ext.cnf" -out "$TLS/server.pem" 2>/dev/null
  touch "$TLS/index.txt" && echo 01 >"$TLS/crlnumber"
  printf '[ca]\ndefault_ca=ca\n[ca]\ndatabase=%s/index.txt\ncrlnumber=%s/crlnumber\ndefault_md=sha256\ndefault_crl_days=3650\n' \
    "$TLS" "$TLS" >"$TLS/ca.cnf"
  openssl ca -config "$TLS/ca.cnf" -gencrl -keyfile "$TLS/ca.key" -cert "$TLS/ca.pem" 2>/dev/null | openssl crl -outform DER -out "$TLS/ca.crl"
  cp "$TLS/ca.pem" /usr/local/share/ca-certificates/backend-stubs.crt
  update-ca-certificates >/dev/null 2>&1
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
cp "$STUBS/posta/dovecot-oauth2.conf.ext" "$STATO/dovecot-oauth2.conf.ext"

nohup /usr/bin/python3 "$STUBS/posta/smtp.py" "$STATO" "$STATO/utenti" "$TLS/server.pem" "$TLS/server.key" \
  "$STUBS/posta/dovecot.conf" </dev/null >"$STATO/smtp.log" 2>&1 &
echo $! >"$STATO/smtp.pid"
dovecot -c "$STUBS/posta/dovecot.conf" </dev/null >/dev/null 2>&1
dotnet build "$STUBS/https/ServizioHttps.csproj" -c Release -o "$STATO/https" >"$STATO/https-build.log" 2>&1
nohup dotnet "$STATO/https/ServizioHttps.dll" "$TLS/server.pem" "$TLS/server.key" "$STATO" \
  --contentRoot "$STATO/https" </dev/null >"$STATO/https.log" 2>&1 &
echo $! >"$STATO/https.pid"

# Wait until each port answers.
for porta in 2525 587 143 443; do
  for _ in $(seq 1 50); do
    (exec 3<>"/dev/tcp/127.0.0.1/$porta") 2>/dev/null && break
    sleep 0.2
  done
done
echo "stand-ins avviati (stato in $STATO)"
