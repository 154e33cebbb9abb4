# Stand-in for the SMTP servers that the email postalizer calls (smtp.gmail.com, the customer's
# own server): Debian's aiosmtpd, run with /usr/bin/python3. It accepts only the accounts listed in
# stubs/posta/utenti and stores every message it receives as <stato>/smtp/<n>.eml.
#   python3 smtp.py <stato> <utenti>   (plain port 2525: AUTH PLAIN/LOGIN without TLS)
import os, sys, time, uuid, signal
from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword

STATO, UTENTI = sys.argv[1], sys.argv[2]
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


smtp = Controller(Archivio(), hostname="127.0.0.1", port=2525, authenticator=autentica,
                  auth_required=True, auth_require_tls=False)
smtp.start()
signal.sigwait({signal.SIGTERM, signal.SIGINT})
smtp.stop()
