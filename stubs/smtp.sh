#!/usr/bin/env bash
# Stand-in for the SMTP server: Debian's aiosmtpd (python3-aiosmtpd) on localhost, with STARTTLS under a
# self-signed certificate for localhost that this script makes and adds to the machine's trusted CAs,
# and AUTH LOGIN/PLAIN that accepts only the user and password given. Prints every mail it receives.
# Run as root. Usage: bash stubs/smtp.sh USER PASSWORD [PORT]
set -e
user=$1 pass=$2 port=${3:-8025}
tls=$(mktemp -d)
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=localhost -addext subjectAltName=DNS:localhost \
  -keyout "$tls/key.pem" -out "$tls/cert.pem" 2>/dev/null
cp "$tls/cert.pem" /usr/local/share/ca-certificates/smtp-localhost.crt
update-ca-certificates >/dev/null 2>&1
exec /usr/bin/python3 -u - "$user" "$pass" "$port" "$tls" <<'PY'
import ssl, sys, threading
from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Debugging
from aiosmtpd.smtp import AuthResult, LoginPassword

user, password, port, tls = sys.argv[1:]

class Handler(Debugging):
    async def auth_login(self, server, args):  # .NET's SmtpClient names the mechanism in lower case
        return await server.auth_LOGIN(server, args)

def authenticator(server, session, envelope, mechanism, data):
    ok = isinstance(data, LoginPassword) and (data.login.decode(), data.password.decode()) == (user, password)
    print(f"AUTH {mechanism} {data.login.decode()}: {'aceito' if ok else 'recusado'}")
    return AuthResult(success=ok, auth_data=data)

context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
context.load_cert_chain(f"{tls}/cert.pem", f"{tls}/key.pem")
Controller(Handler(), hostname="localhost", port=int(port), tls_context=context,
           require_starttls=True, auth_required=True, authenticator=authenticator).start()
print(f"SMTP em localhost:{port} (STARTTLS, login {user})")
threading.Event().wait()
PY
