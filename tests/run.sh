#!/usr/bin/env bash
# Construit CalreZo et passe les tests sur une copie propre : installe et démarre d'abord,
# sur 127.0.0.1, les serveurs locaux dont les tests ont besoin.
set -euo pipefail
cd "$(dirname "$0")/.."

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

# Serveur SMTP des rapports par e-mail (aiosmtpd) : 127.0.0.1:2587, messages dans /tmp/calrezo-smtp/mail.
if ! /usr/bin/python3 -c "import aiosmtpd" 2>/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq python3-aiosmtpd >/dev/null
fi
if ! listening 2587; then
  mkdir -p /tmp/calrezo-smtp
  setsid /usr/bin/python3 tests/smtp_server.py /tmp/calrezo-smtp/mail 2587 \
    >/tmp/calrezo-smtp/server.log 2>&1 </dev/null &
  for _ in $(seq 50); do listening 2587 && break; sleep 0.2; done
fi

dotnet build CalreZo.sln -nologo -v q
dotnet test CalreZo.sln -nologo --no-build
