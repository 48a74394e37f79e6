#!/usr/bin/env bash
# Starts the file-transfer servers that the copy module (014 VelriNix) and the webcast module's
# FTP/SFTP locations are tried against, on this machine: an FTP server (Debian python3-pyftpdlib)
# and an SFTP server (Debian openssh-server: its own sshd, internal-sftp, chrooted), both on
# 127.0.0.1 and non-standard ports, with one throwaway user. Both show that user the same folder:
# remote path /upload is $KS_FTP_ROOT/upload. Idempotent: installs what is missing, creates the
# user and folders when absent, starts a server only when it is not running.
# Settings (environment): KS_FTP_PORT (2121), KS_SFTP_PORT (2222), KS_FTP_USER (ksftp),
# KS_FTP_PASSWORD (ksftp-pass), KS_FTP_ROOT (/srv/ks-ftp: root-owned, as sshd's chroot must be),
# KS_FTP_RUN_DIR (/tmp/ks-ftp: keys, pid files, logs). The tests read the same values from their
# App.config (KsFtp* settings).
set -euo pipefail
FTP_PORT=${KS_FTP_PORT:-2121}
SFTP_PORT=${KS_SFTP_PORT:-2222}
FTP_USER=${KS_FTP_USER:-ksftp}
FTP_PASSWORD=${KS_FTP_PASSWORD:-ksftp-pass}
FTP_ROOT=${KS_FTP_ROOT:-/srv/ks-ftp}
RUN_DIR=${KS_FTP_RUN_DIR:-/tmp/ks-ftp}

missing=()
[ -x /usr/sbin/sshd ] || missing+=(openssh-server)
/usr/bin/python3 -c "import pyftpdlib" >/dev/null 2>&1 || missing+=(python3-pyftpdlib)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends "${missing[@]}"
fi

# The user (no shell, no home) and the folders: the root owned by root (chroot), upload by the user.
if ! id "$FTP_USER" >/dev/null 2>&1; then
  useradd --no-create-home --home-dir / --shell /usr/sbin/nologin "$FTP_USER"
fi
echo "$FTP_USER:$FTP_PASSWORD" | chpasswd
mkdir -p "$FTP_ROOT/upload" "$RUN_DIR" /run/sshd
chown root:root "$FTP_ROOT"
chmod 755 "$FTP_ROOT"
chown "$FTP_USER" "$FTP_ROOT/upload"
chmod 755 "$FTP_ROOT/upload"

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

# FTP
if ! listening "$FTP_PORT"; then
  cat >"$RUN_DIR/ftpd.py" <<'PY'
import os, sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer
port, user, password, root = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
os.chdir(root)  # the server reads its working folder, which must outlive the starter's
authorizer = DummyAuthorizer()
authorizer.add_user(user, password, root, perm="elradfmwMT")
FTPHandler.authorizer = authorizer
FTPServer(("127.0.0.1", port), FTPHandler).serve_forever()
PY
  setsid nohup /usr/bin/python3 "$RUN_DIR/ftpd.py" "$FTP_PORT" "$FTP_USER" "$FTP_PASSWORD" "$FTP_ROOT" \
    >"$RUN_DIR/ftpd.log" 2>&1 </dev/null &
  echo $! >"$RUN_DIR/ftpd.pid"
  for i in $(seq 1 50); do listening "$FTP_PORT" && break; sleep 0.2; done
  listening "$FTP_PORT" || { cat "$RUN_DIR/ftpd.log"; echo "ftp-start: the FTP server did not start" >&2; exit 1; }
fi

# SFTP
if ! listening "$SFTP_PORT"; then
  [ -f "$RUN_DIR/ssh_host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$RUN_DIR/ssh_host_ed25519_key"
  [ -f "$RUN_DIR/ssh_host_rsa_key" ] || ssh-keygen -q -t rsa -b 3072 -N '' -f "$RUN_DIR/ssh_host_rsa_key"
  cat >"$RUN_DIR/sshd_config" <<CONF
Port $SFTP_PORT
ListenAddress 127.0.0.1
HostKey $RUN_DIR/ssh_host_ed25519_key
HostKey $RUN_DIR/ssh_host_rsa_key
PidFile $RUN_DIR/sshd.pid
UsePAM no
PasswordAuthentication yes
KbdInteractiveAuthentication no
PermitRootLogin no
AllowUsers $FTP_USER
Subsystem sftp internal-sftp
ChrootDirectory $FTP_ROOT
ForceCommand internal-sftp
AllowTcpForwarding no
X11Forwarding no
CONF
  /usr/sbin/sshd -f "$RUN_DIR/sshd_config" -E "$RUN_DIR/sshd.log"
  for i in $(seq 1 50); do listening "$SFTP_PORT" && break; sleep 0.2; done
  listening "$SFTP_PORT" || { cat "$RUN_DIR/sshd.log"; echo "ftp-start: the SFTP server did not start" >&2; exit 1; }
fi
echo "ftp-start: FTP on 127.0.0.1:$FTP_PORT, SFTP on 127.0.0.1:$SFTP_PORT, user $FTP_USER, folder $FTP_ROOT/upload (remote /upload)"
