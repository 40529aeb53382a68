#!/bin/bash
# Runs the built program as a user does, in a tmux terminal, each test with its own temporary
# profile and its own stand-in shell, stubs/explorer.exe. Run it after the build.
cd "$(dirname "$0")/.."
stub=$PWD/stubs/explorer.exe passed=0 failed=0
t() { tmux -L iconfix-test "$@"; }
pane() { t capture-pane -p; }
alive() { [ "$(readlink /proc/$1/exe)" = "$stub" ]; }
shells() { for p in /proc/[0-9]*; do alive ${p#/proc/} && echo ${p#/proc/}; done; }
# Waits up to 10 s for the text on the screen.
see() { for i in $(seq 100); do pane | grep -qF -- "$1" && return; sleep 0.1; done; echo "not seen: $1"; return 1; }

# start NAME [dir]: the program copied to NAME in a new profile whose cache is a file (or a
# folder) and whose roaming folder is redirected, a first shell started from here, so that it is
# reaped once killed, and the program.
start()
{
  prof=$(mktemp -d) && cache=$prof/AppData/Local/IconCache.db && mkdir -p "${cache%/*}"
  if [ "$2" = dir ]; then mkdir "$cache"; else echo old > "$cache"; fi
  cp bin/iconfix.exe "$prof/$1"
  "$stub" & first=$!
  t new-session -d -x 100 -y 20 "windir=${stub%/*} XDG_CONFIG_HOME='$prof/Redirected' XDG_DATA_HOME='$prof\\AppData\\Local' MONO_IOMAP=all mono '$prof/$1'; echo ended; sleep 60"
}

# Ends what the test started and waits until its shells are gone, zombies too.
finish()
{
  all="$first $(shells)"; t kill-server
  kill -9 $all 2>/dev/null; wait $first 2>/dev/null
  for p in $all; do for i in $(seq 50); do [ -e /proc/$p ] || break; sleep 0.1; done; done
  rm -rf "$prof"
}

fixed()
{
  [ ! -e "$cache" ] || { echo "cache kept"; return 1; }
  ! alive $first || { echo "first shell still running"; return 1; }
  [ -n "$(shells)" ] || { echo "no new shell"; return 1; }
}

test_interactive()
{
  start iconfix.exe && see "Attention!" && see "Press ENTER to proceed. >" || return 1
  t send-keys x; sleep 0.5
  ! pane | grep -q Purging && [ -f "$cache" ] || { echo "a key other than ENTER went on"; return 1; }
  t send-keys Enter && see "> Purging file... Done." && see "> Restarting process... Done." && see "Press ENTER to exit. >" && fixed || return 1
  t send-keys Enter && see ended
}

test_silent()
{
  start iconfix_S.exe && see ended || return 1
  ! pane | grep -qE "Attention|proceed" || { echo "warned"; return 1; }
  see "> Purging file... Done." && see "> Restarting process... Done." && fixed
}

test_failed_purge()
{
  start iconfix.exe dir && see "Press ENTER to proceed. >" && t send-keys Enter && see "> Purging file... Failed. " && see "Press ENTER to exit. >" || return 1
  ! pane | grep -q Restarting && [ -d "$cache" ] && [ "$(shells)" = "$first" ] || { echo "the shell was not left alone"; return 1; }
  t send-keys Enter && see ended
}

for name in interactive silent failed_purge; do
  if test_$name; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL $name:"; pane; fi
  finish
done
echo "$passed passed, $failed failed"
[ $failed = 0 ]
