#!/usr/bin/python3
"""Stand-in for the mail server that emailReport sends through (a sign-in service too: AUTH takes any
user and password). Listens on 127.0.0.1:PORT with STARTTLS (a self-signed certificate made at start)
and writes each message it receives, behind its envelope's sender and recipients, to a file in FOLDER.

    /usr/bin/python3 stubs/smtp/smtp_server.py PORT FOLDER
"""
import itertools
import os
import ssl
import subprocess
import sys
import tempfile
import threading

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult


class SaveMessages:
    def __init__(self, folder):
        self.folder = folder
        self.numbers = itertools.count(1)

    async def handle_DATA(self, server, session, envelope):
        path = os.path.join(self.folder, "message-%d-%d.eml" % (os.getpid(), next(self.numbers)))
        with open(path + ".part", "wb") as f:
            f.write(("X-Envelope-From: %s\r\nX-Envelope-To: %s\r\n" % (envelope.mail_from, ", ".join(envelope.rcpt_tos))).encode())
            f.write(envelope.original_content)
        os.rename(path + ".part", path)
        return "250 Message accepted for delivery"


def tls_context(folder):
    cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=localhost",
                    "-keyout", key, "-out", cert], check=True, capture_output=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.set_ciphers("DEFAULT:@SECLEVEL=0")  # Mono's TLS client offers only older signature algorithms
    context.load_cert_chain(cert, key)
    return context


def main():
    port, folder = int(sys.argv[1]), sys.argv[2]
    os.makedirs(folder, exist_ok=True)
    with tempfile.TemporaryDirectory() as certs:
        controller = Controller(SaveMessages(folder), hostname="127.0.0.1", port=port, tls_context=tls_context(certs),
                                authenticator=lambda server, session, envelope, mechanism, data: AuthResult(success=True))
        controller.start()
        print("listening on 127.0.0.1:%d" % port, flush=True)
        try:
            threading.Event().wait()
        finally:
            controller.stop()


if __name__ == "__main__":
    main()
