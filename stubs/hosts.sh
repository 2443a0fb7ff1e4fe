#!/bin/sh
# Brings up the hosts JalriTec runs against, on a machine that lacks them: Xvfb (when DISPLAY is
# unset), a D-Bus session bus with dunst (notifications), a private system bus with the BlueZ and
# NetworkManager stand-in (stubs/systembus), pulseaudio with a null sink "speaker" (its monitor
# shows what was played) and a sine source "mic", and the xdg-open stand-in first on PATH.
# Prints the variables to export:   eval "$(sh stubs/hosts.sh)"      Stop:  sh stubs/hosts.sh stop
# Invoke a notification's action as a user would: echo LABEL > "$JALRITEC_HOSTS_DIR/pick"; dunstctl context
# Debian packages: dbus dunst pulseaudio pulseaudio-utils libpulse0 xvfb (and dotnet for the stand-in).
set -e
ROOT=$(cd "$(dirname "$0")/.." && pwd)
RUN=${JALRITEC_HOSTS_DIR:-/tmp/jalritec-hosts}
if [ "$1" = stop ]; then kill $(cat "$RUN/pids" 2>/dev/null) 2>/dev/null || true; rm -f "$RUN/pids"; exit 0; fi
mkdir -p "$RUN" && chmod 700 "$RUN" && : > "$RUN/pids"
bg() { n=$1; shift; "$@" > "$RUN/$n.log" 2>&1 & echo $! >> "$RUN/pids"; }
if [ -z "$DISPLAY" ]; then
  rm -f "$RUN/display"; Xvfb -displayfd 3 -screen 0 1280x800x24 3> "$RUN/display" > "$RUN/Xvfb.log" 2>&1 & echo $! >> "$RUN/pids"
  while [ ! -s "$RUN/display" ]; do sleep 0.2; done; DISPLAY=:$(cat "$RUN/display")
fi
export DISPLAY
rm -f "$RUN/session.sock" "$RUN/system.sock" "$RUN/pulse.sock"
dbus-daemon --session --address="unix:path=$RUN/session.sock" --fork --print-pid >> "$RUN/pids"
dbus-daemon --session --address="unix:path=$RUN/system.sock" --fork --print-pid >> "$RUN/pids"
export DBUS_SESSION_BUS_ADDRESS="unix:path=$RUN/session.sock" DBUS_SYSTEM_BUS_ADDRESS="unix:path=$RUN/system.sock"
export PULSE_SERVER="unix:$RUN/pulse.sock"
export JALRITEC_PHONE_DATA=${JALRITEC_PHONE_DATA:-$ROOT/stubs/phone/data}
export JALRITEC_PHONE_STATE=${JALRITEC_PHONE_STATE:-/tmp/jalritec-phone}
# dunst's context menu (dunstctl context) picks the action whose label is in $JALRITEC_HOSTS_DIR/pick.
printf '#!/bin/sh\ngrep -m1 -F "$(cat "%s/pick")"\n' "$RUN" > "$RUN/pick.sh" && chmod +x "$RUN/pick.sh"
printf '[global]\n    dmenu = %s/pick.sh\n' "$RUN" > "$RUN/dunstrc"
bg dunst dunst -config "$RUN/dunstrc"
cat > "$RUN/pulse.pa" <<PA
load-module module-native-protocol-unix socket=$RUN/pulse.sock auth-anonymous=1
load-module module-null-sink sink_name=speaker
load-module module-sine-source source_name=mic frequency=440
set-default-sink speaker
set-default-source mic
PA
mkdir -p "$RUN/pulse" && chmod 700 "$RUN/pulse"
# its own runtime dir and home, so that several host sets (and their pid files) do not meet
bg pulseaudio env XDG_RUNTIME_DIR="$RUN/pulse" HOME="$RUN/pulse" pulseaudio -n -F "$RUN/pulse.pa" --exit-idle-time=-1 --daemonize=no
dotnet build "$ROOT/stubs/systembus" -o "$RUN/systembus" > "$RUN/systembus-build.log" 2>&1
bg systembus dotnet "$RUN/systembus/JalriTec.StandInSystemBus.dll"
sleep 2
export JALRITEC_HOSTS_DIR="$RUN"
for v in JALRITEC_HOSTS_DIR DISPLAY DBUS_SESSION_BUS_ADDRESS DBUS_SYSTEM_BUS_ADDRESS PULSE_SERVER JALRITEC_PHONE_DATA JALRITEC_PHONE_STATE; do
  eval "echo export $v=\\\"\$$v\\\""
done
echo "export PATH=\"$ROOT/stubs:\$PATH\" JALRITEC_XDG_OPEN_LOG=\"${JALRITEC_XDG_OPEN_LOG:-$RUN/xdg-open.log}\""
