#!/usr/bin/env bash
# Starts the mail servers the e-mail module (017) and the response reader (020) are tried against,
# both real programs from Debian, both on 127.0.0.1 only; the product reaches them through the
# e-mail accounts stored in the database (server name and port), never through fixed addresses:
#   - an SMTP sink (python3-aiosmtpd) that accepts every message and keeps it as a file in the
#     Maildir $KS_MAIL_DIR/smtp (new/);
#   - an IMAP server (dovecot-imapd) with one mailbox user, plain login without TLS, mail in
#     $KS_MAIL_DIR/imap/<user> (Maildir, with a Trash folder).
# Idempotent: installs what is missing, starts only what is not listening yet.
# Settings (environment): KS_SMTP_PORT (2525), KS_IMAP_PORT (1143), KS_MAIL_USER / KS_MAIL_PASSWORD
# (ks-ers / ks-ers), KS_MAIL_DIR (/tmp/ks-mail).
set -euo pipefail
SMTP_PORT=${KS_SMTP_PORT:-2525}
IMAP_PORT=${KS_IMAP_PORT:-1143}
MAIL_USER=${KS_MAIL_USER:-ks-ers}
MAIL_PASSWORD=${KS_MAIL_PASSWORD:-ks-ers}
DIR=${KS_MAIL_DIR:-/tmp/ks-mail}

# Debian's python3 (the package's module is not in another python3 on the PATH).
missing=()
/usr/bin/python3 -c 'import aiosmtpd' >/dev/null 2>&1 || missing+=(python3-aiosmtpd)
command -v dovecot >/dev/null 2>&1 || missing+=(dovecot-imapd)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_for() { for i in $(seq 1 50); do listening "$1" && return 0; sleep 0.1; done; return 1; }
mkdir -p "$DIR/smtp/tmp" "$DIR/smtp/new" "$DIR/smtp/cur" "$DIR/imap" "$DIR/run"

# SMTP sink
if ! listening "$SMTP_PORT"; then
  setsid nohup /usr/bin/python3 -m aiosmtpd -n -l "127.0.0.1:$SMTP_PORT" -c aiosmtpd.handlers.Mailbox "$DIR/smtp" \
    >"$DIR/smtp.log" 2>&1 </dev/null &
  echo $! >"$DIR/run/smtp.pid"
  wait_for "$SMTP_PORT" || { cat "$DIR/smtp.log"; echo "mail-start: the SMTP sink did not start" >&2; exit 1; }
fi

# IMAP server (mail stored as user nobody: dovecot refuses root)
if ! listening "$IMAP_PORT"; then
  echo "$MAIL_USER:{PLAIN}$MAIL_PASSWORD" >"$DIR/users"
  chown nobody:nogroup "$DIR/imap"
  cat >"$DIR/dovecot.conf" <<CONF
protocols = imap
listen = 127.0.0.1
base_dir = $DIR/run/dovecot
state_dir = $DIR/run/state
log_path = $DIR/dovecot.log
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
mail_location = maildir:$DIR/imap/%u
passdb {
  driver = passwd-file
  args = scheme=PLAIN username_format=%u $DIR/users
}
userdb {
  driver = static
  args = uid=nobody gid=nogroup home=$DIR/imap/%u
}
namespace inbox {
  inbox = yes
  mailbox Trash {
    special_use = \\Trash
    auto = subscribe
  }
}
service imap-login {
  inet_listener imap {
    address = 127.0.0.1
    port = $IMAP_PORT
  }
  inet_listener imaps {
    port = 0
  }
}
CONF
  dovecot -c "$DIR/dovecot.conf" >"$DIR/dovecot.start.log" 2>&1 </dev/null
  wait_for "$IMAP_PORT" || { cat "$DIR/dovecot.start.log" "$DIR/dovecot.log" 2>/dev/null; echo "mail-start: the IMAP server did not start" >&2; exit 1; }
fi
echo "mail-start: SMTP sink on 127.0.0.1:$SMTP_PORT (Maildir $DIR/smtp), IMAP on 127.0.0.1:$IMAP_PORT (user $MAIL_USER)"
