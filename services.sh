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
rabbitmqctl -q import_definitions "$PWD/KKMAgent/rabbitmq-definitions.json"
# lpstat -r answers 0 whether or not the scheduler runs, so its words are read.
if ! lpstat -r 2>/dev/null | grep -q "is running"; then
    mkdir -p /run/cups
    cupsd
    for i in $(seq 30); do
        lpstat -r 2>/dev/null | grep -q "is running" && break
        sleep 1
    done
fi
if ! lpstat -p PDF >/dev/null 2>&1; then
    lpadmin -p PDF -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd -E
fi
