#!/usr/bin/env bash
# End-to-end run, as users run the program: the Pusher stand-in service, the built program under
# Mono on an Xvfb desktop with trayer as its tray host, its tray clicked with xdotool, and the
# printer stand-in's files read back. Every wait is bounded; everything started here is stopped.
# Needs the builds of tests/run. Exits 0 when every step passes.
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
exe="$root/src/bin/Debug/net48/PrintServerV2.exe"
work=$(mktemp -d)
printers="$work/printers"
started=()

stop() {
    pkill -f "^[^ ]*mono $exe" 2>/dev/null
    kill "${started[@]}" 2>/dev/null
    wait 2>/dev/null
    rm -rf "$work"
}
trap stop EXIT

fail() {
    echo "e2e: FAIL: $1"
    echo "--- program output:"; cat "$work/app.log" 2>/dev/null
    echo "--- tray host output:"; cat "$work/trayer.log" 2>/dev/null
    exit 1
}

# wait_for SECONDS COMMAND...: runs COMMAND until it succeeds, for at most SECONDS.
wait_for() {
    local until=$((SECONDS + $1)); shift
    until "$@" 2>/dev/null; do
        [ $SECONDS -lt $until ] || return 1
        sleep 0.2
    done
}

step() {
    echo "e2e: ok: $1"
}

window() {
    xdotool search --onlyvisible --name "$1" | head -n 1
}

shown() {
    [ -n "$(window "$1")" ]
}

# click_window NAME: clicks inside the visible window of that name, such as a message box button.
click_window() {
    local w
    w=$(window "$1") && [ -n "$w" ] && xdotool mousemove --window "$w" 20 10 click 1
}

# tray_click BUTTON [REPEAT]: clicks the program's icon, the one icon that trayer holds.
tray_click() {
    local WIDTH=0 HEIGHT=0 X=0 Y=0 WINDOW SCREEN
    eval "$(xdotool getwindowgeometry --shell "$(xdotool search --name '^panel$' | head -n 1)")"
    xdotool mousemove $((X + WIDTH / 2)) $((Y + HEIGHT / 2)) click --repeat "${2:-1}" --delay 80 "$1"
}

icon_docked() {
    local WIDTH=0 HEIGHT=0 X=0 Y=0 WINDOW SCREEN
    eval "$(xdotool getwindowgeometry --shell "$(xdotool search --name '^panel$' | head -n 1)")"
    [ "$WIDTH" -gt 10 ]
}

# menu ITEM: opens the tray menu and clicks its item ITEM, counted from 0; items are 22 pixels.
menu() {
    local w menu_window="" WIDTH=0 HEIGHT=0 X=0 Y=0 WINDOW SCREEN
    tray_click 3
    for _ in $(seq 50); do
        for w in $(xdotool search --onlyvisible --name '^$'); do
            eval "$(xdotool getwindowgeometry --shell "$w")"
            if [ "$HEIGHT" -gt 60 ] && [ "$HEIGHT" -lt 90 ]; then menu_window=$w; break 2; fi
        done
        sleep 0.2
    done
    [ -n "$menu_window" ] && xdotool mousemove --window "$menu_window" 60 $((13 + 22 * $1)) click 1
}

printed() {
    grep -a -c "$1" "$printers/Caja.prn" | grep -qx "$2"
}

drawer_pulse() {
    python3 -c 'import sys; sys.exit(b"\x1bp\x00\x3c\x78" not in open(sys.argv[1], "rb").read())' "$printers/Caja.prn"
}

ended() {
    ! kill -0 "$1"
}

program_ended() {
    ! pgrep -f "^[^ ]*mono $exe"
}

connected() {
    [ "$(grep -c 'Connection state: Connected' "$work/app.log")" -ge "$1" ]
}

port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
dotnet "$root/stubs/PusherServer/bin/Debug/net10.0/PusherServer.dll" --urls "http://127.0.0.1:$port" > "$work/server.log" 2>&1 &
started+=($!)
Xvfb -displayfd 3 -screen 0 1024x768x24 3> "$work/display" 2> "$work/xvfb.log" &
started+=($!)
wait_for 30 test -s "$work/display" || fail "Xvfb did not start"
export DISPLAY=":$(cat "$work/display")"
trayer --edge top --align right --widthtype request --height 24 > "$work/trayer.log" 2>&1 &
started+=($!)
wait_for 30 grep -q "Now listening" "$work/server.log" || fail "the Pusher stand-in service did not start"

# The program, as README starts it, with its own registry, printers and working directory.
cd "$work"
PUSHER_HOST="127.0.0.1:$port" PRINTERS_DIR="$printers" MONO_REGISTRY_PATH="$work/registry" mono "$exe" > "$work/app.log" 2>&1 &
first=$!

wait_for 60 shown '^PrintApp$' || fail "no confirmation of the print: protocol on the first run"
click_window '^OK$'
wait_for 10 test -f "$work/registry/ClassesRoot/print/shell/open/command/values.xml" || fail "the print: protocol is not registered"
grep -qF "$(realpath "$exe")" "$work/registry/ClassesRoot/print/shell/open/command/values.xml" || fail "the print: protocol does not start this program"
step "the print: protocol is registered on the first run"

wait_for 30 connected 1 || fail "not connected to the Pusher service"
wait_for 30 icon_docked || fail "no tray icon"
step "connected, and the tray icon shows"

python3 "$root/examples/post_event.py" "$root/examples/precuenta.json" Precuenta "http://127.0.0.1:$port" || fail "the event was not posted"
wait_for 30 printed "Gracias por su compra" 1 || fail "the posted Precuenta did not print"
step "a posted Print event prints on Print-Caja-1"

tray_click 1 2
wait_for 10 shown '^Estado: Connected$' || fail "no balloon on double-click"
step "double-click shows the balloon 'Estado: Connected'"

menu 2
wait_for 10 drawer_pulse || fail "the drawer pulse did not reach Print-Caja-1"
step "'Abrir Gaveta' sends the drawer pulse to Print-Caja-1"

menu 1
wait_for 10 shown '^Estas Seguro\?$' || fail "'Cerrar Programa' did not ask"
click_window '^No$'
sleep 2
kill -0 $first || fail "'Cerrar Programa' then No ended the program"
step "'Cerrar Programa' then No leaves it running"

menu 0
wait_for 10 shown '^Estas Seguro\?$' || fail "'Reiniciar Servicio' did not ask"
click_window '^Yes$'
wait_for 30 ended $first || fail "the program did not end for its restart"
wait_for 60 connected 2 || fail "the restarted program did not connect"
wait_for 30 icon_docked || fail "no tray icon after the restart"
python3 "$root/examples/post_event.py" "$root/examples/precuenta.json" Precuenta "http://127.0.0.1:$port" || fail "the event was not posted"
wait_for 30 printed "Gracias por su compra" 2 || fail "the restarted program did not print the next event"
step "'Reiniciar Servicio' then Yes restarts it, subscribed again"

menu 1
wait_for 10 shown '^Estas Seguro\?$' || fail "'Cerrar Programa' did not ask"
click_window '^Yes$'
wait_for 30 program_ended || fail "'Cerrar Programa' then Yes did not end the program"
step "'Cerrar Programa' then Yes ends it"
