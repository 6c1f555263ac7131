#!/bin/sh
# Stand-in for adb in the tests: two phones attached, each telling its Bluetooth address; any other
# command succeeds and is written to adb.log beside this script.
cd "$(dirname "$0")"
case "$*" in
    devices) printf 'List of devices attached\nemulator-5554\tdevice\nR58M\tdevice\n' ;;
    "-s emulator-5554 shell settings get secure bluetooth_address") echo "aa:bb:cc:dd:ee:01" ;;
    "-s R58M shell settings get secure bluetooth_address") echo "00:00:00:00:00:c3" ;;
    *) echo "$*" >> adb.log ;;
esac
