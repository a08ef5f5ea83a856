#!/usr/bin/python3
"""Serveur SMTP local des tests d'e-mail (aiosmtpd, paquet Debian python3-aiosmtpd).

Écoute sur 127.0.0.1:PORT, exige AUTH (sans TLS) et n'accepte que le compte de test ;
chaque message reçu est écrit, décodé, dans DOSSIER/<horodatage>.json (from, to, subject, body).
Usage : smtp_server.py DOSSIER PORT
"""
import json, pathlib, sys, threading, time, warnings
from email import message_from_bytes, policy
from aiosmtpd.controller import Controller
from aiosmtpd.smtp import SMTP, AuthResult, LoginPassword

USER, PASSWORD = b"calrezo", b"motdepasse-test"


class Handler:
    def __init__(self, folder):
        self.folder = folder

    async def handle_DATA(self, server, session, envelope):
        msg = message_from_bytes(envelope.original_content or envelope.content, policy=policy.default)
        body = msg.get_body(("plain",))
        data = {"from": envelope.mail_from, "to": envelope.rcpt_tos, "subject": str(msg["subject"]),
                "body": body.get_content() if body else ""}
        name = self.folder / f"{time.time_ns()}.json"
        name.with_suffix(".tmp").write_text(json.dumps(data, ensure_ascii=False), encoding="utf-8")
        name.with_suffix(".tmp").rename(name)
        return "250 OK"


class CaseInsensitiveAuth(SMTP):
    """aiosmtpd 1.4 ne reconnaît le mécanisme qu'en majuscules ; .NET envoie « AUTH login »."""
    async def smtp_AUTH(self, arg):
        mechanism, _, rest = (arg or "").partition(" ")
        return await super().smtp_AUTH(f"{mechanism.upper()} {rest}".strip())


class AuthController(Controller):
    def factory(self):
        return CaseInsensitiveAuth(self.handler, **self.SMTP_kwargs)


def authenticator(server, session, envelope, mechanism, auth_data):
    ok = isinstance(auth_data, LoginPassword) and auth_data.login == USER and auth_data.password == PASSWORD
    return AuthResult(success=ok, handled=False, auth_data=auth_data)


if __name__ == "__main__":
    folder = pathlib.Path(sys.argv[1])
    folder.mkdir(parents=True, exist_ok=True)
    warnings.simplefilter("ignore")  # AUTH sans TLS : voulu, sur 127.0.0.1 seulement
    AuthController(Handler(folder), hostname="127.0.0.1", port=int(sys.argv[2]), authenticator=authenticator,
               auth_required=True, auth_require_tls=False).start()
    threading.Event().wait()
