#!/usr/bin/env bash
# Construit CalreZo et passe les tests sur une copie propre : installe et démarre d'abord,
# sur 127.0.0.1, les serveurs locaux dont les tests ont besoin.
set -euo pipefail
cd "$(dirname "$0")/.."

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

# Paquets des serveurs de test (apt-get update une seule fois, et seulement s'il manque quelque chose)
if ! /usr/bin/python3 -c "import aiosmtpd, pyftpdlib, OpenSSL" 2>/dev/null || ! [ -x /usr/sbin/sshd ] || ! [ -x /usr/sbin/apache2 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq python3-aiosmtpd python3-pyftpdlib python3-openssl openssh-server apache2 >/dev/null
fi

# Serveurs distants (FTP, FTPS, SFTP, S3, WebDAV) : mêmes identifiants et ports que tests/CalreZo.Tests/RemoteTests.cs
USER_NAME=calrezo PASSWORD=calrezo-test S3_KEY=AKIACALREZOTEST12345 S3_SECRET=calrezo-secret
FTP_PORT=2121 FTPS_PORT=2990 SFTP_PORT=2222 S3_PORT=9443 DAV_PORT=8443
STATE=/tmp/calrezo-test-servers

MOTO_PY=
for py in python3 "${PYENV_ROOT:-${HOME:-/root}/.pyenv}"/versions/*/bin/python3; do
    if "$py" -c "import moto" 2>/dev/null; then MOTO_PY=$py; break; fi
done
[ -n "$MOTO_PY" ] || { echo "moto introuvable (serveur S3 de test)" >&2; exit 1; }

mkdir -p "$STATE"/ftp "$STATE"/dav "$STATE"/log
[ -f "$STATE/cert.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=127.0.0.1 \
    -keyout "$STATE/key.pem" -out "$STATE/cert.pem" 2>/dev/null
id "$USER_NAME" >/dev/null 2>&1 || useradd -m -s /bin/sh "$USER_NAME"
echo "$USER_NAME:$PASSWORD" | chpasswd
chown -R "$USER_NAME" "$STATE/ftp"

start() { # port commande... : démarre en arrière-plan si rien n'écoute, puis attend le port
    local port=$1; shift
    listening "$port" && return
    setsid nohup "$@" >"$STATE/log/$port.log" 2>&1 </dev/null &
    for _ in $(seq 50); do listening "$port" && return; sleep 0.2; done
    echo "serveur de test muet sur le port $port :" >&2; cat "$STATE/log/$port.log" >&2; exit 1
}
# Serveur SMTP des rapports par e-mail (aiosmtpd) : 127.0.0.1:2587, messages dans /tmp/calrezo-smtp/mail.
start 2587 /usr/bin/python3 tests/smtp_server.py /tmp/calrezo-smtp/mail 2587
start $FTP_PORT /usr/bin/python3 tests/servers/ftp.py $FTP_PORT "$STATE/ftp" $USER_NAME $PASSWORD
start $FTPS_PORT /usr/bin/python3 tests/servers/ftp.py $FTPS_PORT "$STATE/ftp" $USER_NAME $PASSWORD "$STATE/cert.pem" "$STATE/key.pem"
start $S3_PORT "$MOTO_PY" tests/servers/s3.py $S3_PORT $S3_KEY $S3_SECRET "$STATE/cert.pem" "$STATE/key.pem"

# SFTP : un sshd à part (sa propre clé d'hôte et sa configuration), pas celui de la machine
[ -f "$STATE/ssh_host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N "" -f "$STATE/ssh_host_ed25519_key"
cat >"$STATE/sshd_config" <<CONF
ListenAddress 127.0.0.1:$SFTP_PORT
HostKey $STATE/ssh_host_ed25519_key
PidFile $STATE/sshd.pid
UsePAM no
PasswordAuthentication yes
KbdInteractiveAuthentication no
AllowUsers $USER_NAME
Subsystem sftp internal-sftp
CONF
mkdir -p /run/sshd
start $SFTP_PORT /usr/sbin/sshd -D -f "$STATE/sshd_config"

# WebDAV : un apache2 à part, HTTPS (certificat auto-signé) et authentification basique
htpasswd -bc "$STATE/dav.htpasswd" $USER_NAME $PASSWORD 2>/dev/null
chown www-data "$STATE/dav" && mkdir -p "$STATE/davlock" && chown www-data "$STATE/davlock"
cat >"$STATE/httpd.conf" <<CONF
ServerRoot /etc/apache2
ServerName 127.0.0.1
Listen 127.0.0.1:$DAV_PORT
PidFile $STATE/httpd.pid
ErrorLog $STATE/log/httpd-error.log
User www-data
Group www-data
LoadModule mpm_event_module /usr/lib/apache2/modules/mod_mpm_event.so
LoadModule authz_core_module /usr/lib/apache2/modules/mod_authz_core.so
LoadModule authz_user_module /usr/lib/apache2/modules/mod_authz_user.so
LoadModule authn_core_module /usr/lib/apache2/modules/mod_authn_core.so
LoadModule authn_file_module /usr/lib/apache2/modules/mod_authn_file.so
LoadModule auth_basic_module /usr/lib/apache2/modules/mod_auth_basic.so
LoadModule dav_module /usr/lib/apache2/modules/mod_dav.so
LoadModule dav_fs_module /usr/lib/apache2/modules/mod_dav_fs.so
LoadModule ssl_module /usr/lib/apache2/modules/mod_ssl.so
SSLEngine on
SSLCertificateFile $STATE/cert.pem
SSLCertificateKeyFile $STATE/key.pem
DavLockDB $STATE/davlock/lock
DocumentRoot $STATE/dav
<Directory $STATE/dav>
    Dav On
    AuthType Basic
    AuthName CalreZo
    AuthUserFile $STATE/dav.htpasswd
    Require valid-user
</Directory>
CONF
start $DAV_PORT /usr/sbin/apache2 -f "$STATE/httpd.conf" -DFOREGROUND

dotnet build CalreZo.sln -nologo -v q
dotnet test CalreZo.sln -nologo --no-build
