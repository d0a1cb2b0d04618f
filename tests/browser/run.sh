#!/usr/bin/env bash
# Runs the browser tests in a network namespace of their own (as root): on loopback alone Chromium
# gathers no ICE candidate, so a veth pair gives WebRTC an interface. Nothing leaves the namespace.
# The example, a PeerJS server on port 9000 and a TLS one on port 443 (PeerJS's default server,
# which the tests map 0.peerjs.com to) run inside it. Arguments go to node --test.
set -euo pipefail
if [ -z "${PEERJS_NETNS:-}" ]; then exec env PEERJS_NETNS=1 unshare -n bash "$0" "$@"; fi
cd "$(dirname "$0")/../.."
ip link set lo up
ip link add v0 type veth peer name v1
ip addr add 10.213.0.1/24 dev v0
ip addr add 10.213.0.2/24 dev v1
ip link set v0 up
ip link set v1 up
ip route add default via 10.213.0.2 dev v0

tls=$(mktemp -d)
# Each server runs in a session of its own, so that the trap ends it with its children.
trap 'for pid in $(jobs -p); do kill -- -"$pid" 2>/dev/null; done; rm -rf "$tls"' EXIT
openssl req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=0.peerjs.com \
  -keyout "$tls/key.pem" -out "$tls/cert.pem" 2>/dev/null
setsid node_modules/.bin/peerjs --port 9000 >/dev/null &
setsid node_modules/.bin/peerjs --port 443 --sslkey "$tls/key.pem" --sslcert "$tls/cert.pem" >/dev/null &
setsid dotnet run --no-build --project examples/Obvavio.Blazor.PeerJS.Example --urls http://127.0.0.1:5000 >/dev/null &
for port in 9000 443 5000; do
  timeout 120 bash -c "until (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; do sleep 0.5; done"
done
node --test "$@" tests/browser/
