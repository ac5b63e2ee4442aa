#!/usr/bin/env bash
# A phone for a terminal: a stand-in for the phone that pairs with PhoneKvm's Bluetooth LE HID
# keyboard and mouse, used under Mono. It connects to the GATT stand-in's loopback port
# (stubs/GattPhoneConnection.cs), lists the characteristics, reads the Report Map, subscribes to
# both input reports and prints every line that arrives until interrupted (Ctrl+C).
#
#   PHONEKVM_BLE_PORT=47810 stubs/phone.sh
set -u

port=${PHONEKVM_BLE_PORT:-47810}
report_map=00002a4b-0000-1000-8000-00805f9b34fb
report=00002a4d-0000-1000-8000-00805f9b34fb

{ exec 3<>"/dev/tcp/127.0.0.1/$port"; } 2>/dev/null || { echo "phone: nothing listens on 127.0.0.1:$port" >&2; exit 1; }
trap 'exec 3<&-; exit 0' INT TERM

# Lines arriving out of turn (notify) are printed as they come, so every read below prints its line.
say() { printf '%s\n' "$1" >&3; echo "> $1"; }
next() { IFS= read -r line <&3 || { echo "phone: the PC hung up" >&2; exit 1; }; echo "< $line"; }

say list
map=() inputs=()
while next && [ "$line" != end ]; do
    read -r word n uuid props <<<"$line"
    [ "$word" = char ] || continue
    [ "$uuid" = "$report_map" ] && map+=("$n")
    [ "$uuid" = "$report" ] && [[ "|$props|" == *"|Notify|"* ]] && inputs+=("$n")
done

for n in "${map[@]}"; do
    say "read $n"
    until next && [[ "$line" == "value $n "* || "$line" == "error $n"* ]]; do :; done
    hex=${line#value "$n" }
    [[ "$line" == value* ]] && echo "report map: $(( ${#hex} / 2 )) bytes"
done

for n in "${inputs[@]}"; do
    say "subscribe $n"
done

while next; do :; done
