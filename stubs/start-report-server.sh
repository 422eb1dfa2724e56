#!/usr/bin/env bash
# Starts the stand-in for the MeltaRia reporting service (stubs/report-server.py) on this machine,
# for tests and tries: the name meltaria-reports points at this machine (PathSecurity refuses
# loopback names), a self-signed certificate for it is made once in .standin/ and trusted for Mono,
# and the server started before is stopped first. Passes its options on to the server; prints the
# endpoint to use.
set -euo pipefail
state="$(cd "$(dirname "$0")/.." && pwd)/.standin"
mkdir -p "$state"
grep -qE '^127\.0\.0\.1[[:space:]]+meltaria-reports([[:space:]]|$)' /etc/hosts || echo "127.0.0.1 meltaria-reports" >> /etc/hosts
if [ ! -f "$state/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=meltaria-reports" \
    -addext "subjectAltName=DNS:meltaria-reports" -keyout "$state/key.pem" -out "$state/cert.pem" 2>/dev/null
fi
# A certificate for the same name trusted before, from another checkout, would shadow this one in
# Mono's legacy store (DER .cer files) and keep it out of the BTLS store (PEM files by subject hash).
for trusted in "$HOME"/.config/.mono/certs/Trust/*.cer "$HOME"/.config/.mono/new-certs/Trust/*.0; do
  form=PEM
  [ "${trusted##*.}" = cer ] && form=DER
  if openssl x509 -inform "$form" -in "$trusted" -noout -subject 2>/dev/null | grep -q "CN = meltaria-reports$"; then
    rm -f "$trusted"
  fi
done
cert-sync --user "$state/cert.pem" >/dev/null
if [ -f "$state/server.pid" ]; then
  kill "$(cat "$state/server.pid")" 2>/dev/null || true
  for _ in $(seq 50); do
    (exec 3<>/dev/tcp/127.0.0.1/8443) 2>/dev/null || break
    sleep 0.1
  done
fi
nohup python3 "$(dirname "$0")/report-server.py" "$@" > "$state/server.log" 2>&1 &
echo $! > "$state/server.pid"
for _ in $(seq 50); do
  if (exec 3<>/dev/tcp/127.0.0.1/8443) 2>/dev/null; then
    echo "https://meltaria-reports:8443/v1/installer-events"
    exit 0
  fi
  sleep 0.1
done
echo "The stand-in did not start; see $state/server.log" >&2
exit 1
