#!/usr/bin/env bash
# Starts what the agent and its tests need on this machine: the broker.
set -eu
if ! rabbitmqctl -q status >/dev/null 2>&1; then
    rabbitmq-server -detached
fi
for i in $(seq 60); do
    rabbitmqctl -q await_startup >/dev/null 2>&1 && break
    sleep 2
done
