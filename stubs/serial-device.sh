#!/bin/bash
# Stand-in for a USB serial device (VID 0403, PID 6001) that echoes back each line it gets.
# Usage: serial-device.sh COMMAND [ARGS...]
# Starts socat with a pseudo-terminal linked at $SERIAL_PORT (default /dev/ttyUSB7) whose other end is `cat`,
# writes the device's entry SYSTEM\CurrentControlSet\Enum\USB\VID_0403&PID_6001\NORVODOR\Device Parameters
# (PortName) where Mono keeps Registry.LocalMachine, runs COMMAND with stubs/ptyioctl.c preloaded (Mono's
# SerialPort.Open needs the modem-line ioctls that a pty refuses), then removes the device and its entry.
here=$(cd "$(dirname "$0")" && pwd)
port=${SERIAL_PORT:-/dev/ttyUSB7}
work=$(mktemp -d)
gcc -shared -fPIC -o "$work/ptyioctl.so" "$here/ptyioctl.c" -ldl || exit 1
usb=/etc/mono/registry/LocalMachine/system/currentcontrolset/enum/usb/vid_0403\&pid_6001
mkdir -p "$usb/norvodor/device parameters"
printf '<values>\n<value name="PortName"\ntype="string">%s</value>\n</values>\n' "$port" > "$usb/norvodor/device parameters/values.xml"
socat pty,raw,echo=0,link="$port" EXEC:cat &
device=$!
trap 'kill $device; rm -rf "$usb" "$work"' EXIT
for i in $(seq 50); do [ -e "$port" ] && break; sleep 0.1; done
LD_PRELOAD="$work/ptyioctl.so" "$@"
