#!/usr/bin/env bash
# Starts (start) or stops (stop) the peers of the WelriNix SSH/SFTP/TLS tests, all on 127.0.0.1 (as root):
# OpenSSH's sshd with an SFTP account and the meter account (login shell stubs/meter/meter.sh),
# and openssl s_server with a self-signed certificate, answering each line reversed.
# Settings come from scripts/peers.env.
set -euo pipefail
cd "$(dirname "$0")/.."
. scripts/peers.env
run=/tmp/welrinix-peers
case "${1:-start}" in
  start)
    bash "$0" stop
    rm -rf "$run"
    mkdir -p "$run" /run/sshd /usr/local/lib/welrinix-meter
    cp stubs/meter/meter.sh stubs/meter/meter.conf /usr/local/lib/welrinix-meter/
    id "$WELRINIX_SFTP_USER" >/dev/null 2>&1 || useradd -m -s /bin/bash "$WELRINIX_SFTP_USER"
    id "$WELRINIX_METER_USER" >/dev/null 2>&1 || useradd -m -s /usr/local/lib/welrinix-meter/meter.sh "$WELRINIX_METER_USER"
    echo "$WELRINIX_SFTP_USER:$WELRINIX_SFTP_PASSWORD" | chpasswd
    echo "$WELRINIX_METER_USER:$WELRINIX_METER_PASSWORD" | chpasswd
    ssh-keygen -q -t ed25519 -N '' -f "$run/host_key"
    cat > "$run/sshd_config" <<CONF
ListenAddress $WELRINIX_HOST:$WELRINIX_SSH_PORT
HostKey $run/host_key
PidFile $run/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM yes
AllowUsers $WELRINIX_SFTP_USER $WELRINIX_METER_USER
Subsystem sftp internal-sftp
CONF
    /usr/sbin/sshd -f "$run/sshd_config" -E "$run/sshd.log"
    openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=$WELRINIX_TLS_NAME" \
      -keyout "$run/tls.key" -out "$run/tls.crt" 2>/dev/null
    nohup openssl s_server -accept "$WELRINIX_HOST:$WELRINIX_TLS_PORT" -cert "$run/tls.crt" -key "$run/tls.key" -rev \
      > "$run/tls.log" 2>&1 < /dev/null &
    echo $! > "$run/tls.pid"
    for _ in $(seq 50); do
      (exec 3<>"/dev/tcp/$WELRINIX_HOST/$WELRINIX_TLS_PORT") 2>/dev/null && (exec 3<>"/dev/tcp/$WELRINIX_HOST/$WELRINIX_SSH_PORT") 2>/dev/null && exit 0
      sleep 0.2
    done
    echo "peers did not start" >&2; cat "$run"/*.log >&2; exit 1 ;;
  stop)
    for p in "$run/sshd.pid" "$run/tls.pid"; do
      [ -f "$p" ] && kill "$(cat "$p")" 2>/dev/null || true
      rm -f "$p"
    done ;;
esac
