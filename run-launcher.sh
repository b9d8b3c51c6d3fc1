#!/usr/bin/env bash
# Starts the launcher here: publishes a client folder as a signed release, serves it for updates.example with the stand-in
# update server (stubs/UpdateServer) and runs the launcher, published for Windows, under Wine; the server stops with the launcher.
# usage: ./run-launcher.sh <client-folder> <sequence> [archive] [-- launcher arguments…]
set -euo pipefail
[ $# -ge 2 ] || { echo "usage: $0 <client-folder> <sequence> [archive] [-- launcher arguments…]" >&2; exit 2; }
client=$(realpath "$1"); sequence=$2; shift 2; archive=()
if [ $# -gt 0 ] && [ "$1" != -- ]; then archive=("$(realpath "$1")"); shift; fi
[ "${1:-}" != -- ] || shift
cd "$(dirname "$0")"; state=${XDG_CACHE_HOME:-$HOME/.cache}/dormetia; mkdir -p "$state"

# Wine 9 or later: Wine 8's bcrypt can't import the RSA keys that .NET checks manifests with, so bookworm takes trixie's Wine.
from=()
if ! wine --version 2>/dev/null | grep -qE '^wine-(9|[1-9][0-9])\.'; then
  if grep -q '^VERSION_CODENAME=bookworm' /etc/os-release; then
    sed 's/bookworm/trixie/g' /etc/apt/sources.list.d/debian.sources > /etc/apt/sources.list.d/trixie.sources
    printf 'Package: *\nPin: release n=trixie\nPin-Priority: 100\n' > /etc/apt/preferences.d/trixie; from=(-t trixie)
  fi
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${from[@]}" wine wine64
fi
command -v xvfb-run >/dev/null || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq xvfb; }

# A certificate for updates.example in the system store (Wine's root store reads it), and the name pointed at this machine.
if [ ! -f "$state/updates.example.key" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj /CN=updates.example -addext subjectAltName=DNS:updates.example \
    -keyout "$state/updates.example.key" -out "$state/updates.example.crt" 2>/dev/null
  cp "$state/updates.example.crt" /usr/local/share/ca-certificates/dormetia-updates-example.crt && update-ca-certificates >/dev/null
fi
grep -qE '^127\.0\.0\.1[[:space:]]+updates\.example$' /etc/hosts || echo '127.0.0.1 updates.example' >> /etc/hosts

rid=win-x64; [ "$(uname -m)" != aarch64 ] || rid=win-arm64
dotnet publish src/DormeTia.Launcher -c Release -r "$rid" --self-contained -o "$state/launcher" -v q -nologo
dotnet build stubs/UpdateServer -c Release -o "$state/server" -v q -nologo
Kestrel__Certificates__Default__Path="$state/updates.example.crt" Kestrel__Certificates__Default__KeyPath="$state/updates.example.key" \
  dotnet "$state/server/UpdateServer.dll" "$client" "$sequence" "$state/release" "${archive[@]}" &
server=$!; trap 'kill $server 2>/dev/null' EXIT
for _ in $(seq 60); do curl -sf -o /dev/null https://updates.example/updates/client/manifest.json && break; kill -0 $server || exit 1; sleep 1; done

display=(); [ -n "${DISPLAY:-}" ] || display=(xvfb-run -a)
WINEDEBUG=${WINEDEBUG:--all} "${display[@]}" wine "$state/launcher/DormeTia.Launcher.exe" "$@"
