#!/usr/bin/env bash
# The test host for link previews: a network namespace "prime-linkhost" joined to this machine by
# a veth pair, with 198.51.100.2 on its side (198.51.100.1 on ours), where a plain HTTP server on
# port 80 serves tests/linkhost/ (a page with a title and an og:image PNG, and a page with a
# title only).
#   tests/linkhost.sh up    makes it and starts the server
#   tests/linkhost.sh down  removes all that it made
set -eu
cd "$(dirname "$0")/linkhost"
NS=prime-linkhost

down() {
    ip netns pids "$NS" 2>/dev/null | xargs -r kill 2>/dev/null || true
    ip link delete prime-veth0 2>/dev/null || true
    ip netns delete "$NS" 2>/dev/null || true
}

case "${1:-}" in
up)
    down
    ip netns add "$NS"
    ip link add prime-veth0 type veth peer name prime-veth1
    ip link set prime-veth1 netns "$NS"
    ip addr add 198.51.100.1/30 dev prime-veth0
    ip link set prime-veth0 up
    ip netns exec "$NS" ip addr add 198.51.100.2/30 dev prime-veth1
    ip netns exec "$NS" ip link set prime-veth1 up
    ip netns exec "$NS" ip link set lo up
    ip netns exec "$NS" nohup python3 -m http.server 80 --bind 198.51.100.2 >/dev/null 2>&1 &
    for i in $(seq 50); do (exec 3<>/dev/tcp/198.51.100.2/80) 2>/dev/null && break; sleep 0.1; done
    ;;
down)
    down
    ;;
*)
    echo "usage: $0 up|down" >&2; exit 2
    ;;
esac
