# Stand-in for the SMTP servers that the email postalizer calls (smtp.gmail.com, the customer's
# own server): Debian's aiosmtpd, run with /usr/bin/python3. It stores every message it receives as
# <stato>/smtp/<n>.eml.
#   python3 smtp.py <stato> <utenti> <cert.pem> <key.pem> <dovecot.conf>
#   127.0.0.1:2525  AUTH PLAIN/LOGIN without TLS, for the accounts in stubs/posta/utenti
#   127.0.0.1:587   STARTTLS, then AUTH XOAUTH2 with a token that the OAuth2 stand-in issued (checked at
#                   its tokeninfo endpoint); as Gmail does, a copy of each message goes to the sender's
#                   Sent folder (doveadm save into the IMAP stand-in)
import base64, json, os, ssl, subprocess, sys, time, uuid, signal, urllib.parse, urllib.request
from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword

STATO, UTENTI, CERT, CHIAVE, DOVECOT = sys.argv[1:6]
CARTELLA = os.path.join(STATO, "smtp")
os.makedirs(CARTELLA, exist_ok=True)


def account():
    with open(UTENTI) as f:
        righe = [r.strip().split(":", 1) for r in f if ":" in r]
    return {u: p.replace("{PLAIN}", "") for u, p in righe}


def autentica(server, session, envelope, mechanism, auth_data):
    if mechanism in ("LOGIN", "PLAIN") and isinstance(auth_data, LoginPassword):
        utente, password = auth_data.login.decode(), auth_data.password.decode()
        if account().get(utente) == password:
            return AuthResult(success=True, auth_data=utente)
    return AuthResult(success=False, handled=False)


class Archivio:
    async def handle_DATA(self, server, session, envelope):
        nome = "%d-%s.eml" % (time.time_ns(), uuid.uuid4().hex[:8])
        with open(os.path.join(CARTELLA, nome + ".tmp"), "wb") as f:
            f.write(envelope.original_content or envelope.content)
        os.rename(os.path.join(CARTELLA, nome + ".tmp"), os.path.join(CARTELLA, nome))
        return "250 Message accepted for delivery"


class ArchivioGmail(Archivio):
    async def auth_XOAUTH2(self, server, args):
        risposta = base64.b64decode(args[1]) if len(args) > 1 else await server.challenge_auth("", encode_to_b64=False)
        campi = dict(c.split("=", 1) for c in risposta.decode(errors="replace").split("\x01") if "=" in c)
        utente, token = campi.get("user", ""), campi.get("auth", "").removeprefix("Bearer ")
        try:
            url = "https://oauth2.googleapis.com/tokeninfo?access_token=" + urllib.parse.quote(token)
            with urllib.request.urlopen(url, timeout=10) as r:
                valido = json.load(r).get("email") == utente
        except Exception:
            valido = False
        return AuthResult(success=valido, auth_data=utente if valido else None, handled=False)

    async def handle_DATA(self, server, session, envelope):
        esito = await super().handle_DATA(server, session, envelope)
        subprocess.run(["doveadm", "-c", DOVECOT, "save", "-u", session.auth_data, "-m", "Sent"],
                       input=envelope.original_content or envelope.content, check=False)
        return esito


def rifiuta(server, session, envelope, mechanism, auth_data):
    return AuthResult(success=False, handled=False)


tls = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
tls.load_cert_chain(CERT, CHIAVE)
server = [Controller(Archivio(), hostname="127.0.0.1", port=2525, authenticator=autentica,
                     auth_required=True, auth_require_tls=False),
          Controller(ArchivioGmail(), hostname="127.0.0.1", port=587, authenticator=rifiuta,
                     tls_context=tls, require_starttls=True, auth_required=True, auth_require_tls=True)]
for s in server:
    s.start()
signal.sigwait({signal.SIGTERM, signal.SIGINT})
for s in server:
    s.stop()
