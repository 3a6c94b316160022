#!/usr/bin/env bash
# Starts what the agent and its tests need on this machine: the broker with the agent's exchanges,
# and CUPS with a printer named PDF whose jobs land as PDF files in $HOME/PDF.
set -eu
cd "$(dirname "$0")"
if ! rabbitmqctl -q status >/dev/null 2>&1; then
    rabbitmq-server -detached
fi
for i in $(seq 60); do
    rabbitmqctl -q await_startup >/dev/null 2>&1 && break
    sleep 2
done
rabbitmqctl -q import_definitions "$PWD/002_KKMAgent/rabbitmq-definitions.json"
if ! lpstat -r >/dev/null 2>&1; then
    mkdir -p /run/cups
    cupsd
    sleep 2
fi
if ! lpstat -p PDF >/dev/null 2>&1; then
    lpadmin -p PDF -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd -E
fi
