#!/bin/bash
# Installs Debian's ActiveMQ when missing, and starts it in the background with STOMP on
# 127.0.0.1:61613 and OpenWire on 127.0.0.1:61616 unless STOMP already answers there.
set -e
answers() { (exec 3<>/dev/tcp/127.0.0.1/61613) 2>/dev/null; }
answers && exit 0
if [ ! -f /usr/share/activemq/bin/activemq.jar ]; then
    apt-get update
    apt-get install -y activemq
fi
base=/tmp/cvmq-activemq
mkdir -p "$base/data"
nohup java -Dactivemq.home=/usr/share/activemq -Dactivemq.base="$base" -Dactivemq.data="$base/data" \
    -jar /usr/share/activemq/bin/activemq.jar start \
    "broker:(tcp://127.0.0.1:61616,stomp://127.0.0.1:61613)?persistent=false&useJmx=false" > "$base/broker.log" 2>&1 &
for i in $(seq 60); do
    answers && exit 0
    sleep 1
done
echo "broker.sh: ActiveMQ does not answer on 127.0.0.1:61613, see $base/broker.log" >&2
exit 1
