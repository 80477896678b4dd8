#!/bin/bash
# Stand-in for the meter that SshTerminalAgent talks to (DGD diagnostics over an SSH terminal): the login shell of the
# meter account on the local sshd. It plays the meter's side of the exchange: greeting, "Yes", "login", "factory" or
# "diag", the password, then one line of output per command until LOGOUT. Its settings are in meter.conf beside it.
. "$(dirname "$(readlink -f "$0")")/meter.conf"
port="${GREETING}ION:\\PORT_1>"
printf '%s>' "$GREETING"
state=greeting
while IFS= read -r line; do
  line=${line%$'\r'}
  case "$state:$line" in
    greeting:Yes) printf '%s' "$port"; state=port ;;
    port:login) printf 'Advanced Login:'; state=login ;;
    login:factory) mode=FAC; secret=$FACTORY_PASSWORD; printf 'Password:'; state=password ;;
    login:diag) mode=DIAG; secret=$DIAG_PASSWORD; printf 'Password:'; state=password ;;
    password:*)
      if [ "$line" = "$secret" ]; then
        prompt="${GREETING}ION:\\$mode\\PORT_1>"; printf '%s' "$prompt"; state=command
      else
        printf 'Access denied\r\n%s' "$port"; state=port
      fi ;;
    command:LOGOUT) exit 0 ;;
    command:*) printf '%s: done\r\n%s' "$line" "$prompt" ;;
    *) printf 'Unknown command\r\n' ;;
  esac
done
