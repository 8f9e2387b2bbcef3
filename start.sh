#!/bin/sh
# Starts Payment Bridge here, off Windows: builds the program and the stand-ins of stubs/,
# starts the gateway stand-in on port 49885, then the program under Mono with stubs/ first
# on PATH (netstat) and in LD_LIBRARY_PATH (the vendor's modules), on an X display.
set -e
cd "$(dirname "$0")"
make -s -C stubs
dotnet build src -v q -nologo
stubs/AllthatpayClient 49885 & gateway=$!
trap 'kill $gateway 2>/dev/null' EXIT INT TERM
export PATH="$PWD/stubs:$PATH" LD_LIBRARY_PATH="$PWD/stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
if [ -n "$DISPLAY" ]; then
    mono src/bin/Debug/net48/PaymentBridge.exe
else
    xvfb-run -a mono src/bin/Debug/net48/PaymentBridge.exe
fi
