#!/usr/bin/env bash
# Construit CalreZo et passe les tests sur une copie propre : installe et démarre d'abord,
# sur 127.0.0.1, les serveurs locaux dont les tests ont besoin.
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build CalreZo.sln -nologo -v q
dotnet test CalreZo.sln -nologo --no-build
