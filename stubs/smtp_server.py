#!/usr/bin/python3
"""Stand-in for the lab's SMTP server (not the real mail server): what AutoValidate sends through.
STARTTLS is required, with a certificate for localhost made at its first start (its own subject, so that one
left in Mono's trust store by an earlier start is not taken for it) and added to that store (cert-sync --user);
AUTH is accepted only for the user and password it is started with.
Each message it accepts is kept in MAILDIR as one file: envelope sender and recipients, subject, decoded body.
Usage: /usr/bin/python3 smtp_server.py PORT USER PASSWORD MAILDIR"""
import email, email.policy, os, ssl, subprocess, sys, time
from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult

port, user, password, maildir = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
os.makedirs(maildir, exist_ok=True)
cert, key = os.path.join(maildir, "cert.pem"), os.path.join(maildir, "key.pem")
if not os.path.exists(cert):
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "365", "-keyout", key, "-out", cert,
                    "-subj", "/CN=localhost/O=SMTP stand-in %d" % time.time_ns(), "-addext", "subjectAltName=DNS:localhost"], check=True, capture_output=True)
subprocess.run(["cert-sync", "--user", cert], check=True, capture_output=True)
tls = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
tls.load_cert_chain(cert, key)
tls.set_ciphers("DEFAULT:@SECLEVEL=0")  # Mono's TLS offers no signature algorithm that OpenSSL 3 accepts otherwise


def authenticator(server, session, envelope, mechanism, auth_data):
    return AuthResult(success=auth_data.login == user.encode() and auth_data.password == password.encode())


class KeepMessage:
    async def handle_DATA(self, server, session, envelope):
        message = email.message_from_bytes(envelope.content, policy=email.policy.default)
        body = message.get_body(("html", "plain"))
        with open(os.path.join(maildir, "%d.txt" % time.time_ns()), "w") as kept:
            kept.write("From: %s\nTo: %s\nSubject: %s\n\n%s" % (envelope.mail_from, ", ".join(envelope.rcpt_tos),
                                                                message["Subject"], body.get_content() if body else ""))
        return "250 Message accepted"


controller = Controller(KeepMessage(), hostname="127.0.0.1", port=port, tls_context=tls, require_starttls=True,
                        authenticator=authenticator, auth_require_tls=True)
controller.start()
print("SMTP stand-in on port %d, messages in %s" % (port, maildir), flush=True)
while True:
    time.sleep(3600)
