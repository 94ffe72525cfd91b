#!/usr/bin/env bash
# Installs the Debian packages that the client, the stand-ins and the tests need (NuGet's come with dotnet build).
set -euo pipefail
need=()
command -v mono >/dev/null || need+=(mono-complete)
command -v xvfb-run >/dev/null || need+=(xvfb xauth)
command -v pg_ctlcluster >/dev/null || need+=(postgresql)
command -v gcc >/dev/null || need+=(gcc)
[[ -n $(fc-list :lang=zh 2>/dev/null) ]] || need+=(fonts-dejavu-core fonts-droid-fallback)
if ((${#need[@]})); then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${need[@]}"
fi
