#!/usr/bin/env bash
# End-to-end run of the program against the module stand-in (stubs/Module):
# the program runs under `script` in a network namespace of its own, joined to the stand-in by a
# veth pair, with a hosts file that maps this machine's name to the namespace's address. Needs root.
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
NS=robot-e2e HOSTIF=robot-e2e-h NSIF=robot-e2e-n
MODULE_IP=10.254.0.1 PROG_IP=10.254.0.2
STOP='^applied: D0=4 D1=4 D2=4 D3=4 '
work=$(mktemp -d)
passed=0 failed=0

check() { # name command...
    if "${@:2}"; then passed=$((passed + 1)); echo "ok: $1"; else failed=$((failed + 1)); echo "FAIL: $1"; fi
}
now() { echo $(($(date +%s%N) / 1000000)); }
lines() { wc -l < "$work/module.log"; }
# wait_line FROM PATTERN SECONDS: a module.log line after line FROM matches; its number goes to $found.
wait_line() {
    local end=$(($(now) + $3 * 1000)) n
    while [ "$(now)" -lt "$end" ]; do
        n=$(tail -n +"$(($1 + 1))" "$work/module.log" | grep -n -m1 -E "$2" | cut -d: -f1)
        if [ -n "$n" ]; then found=$(($1 + n)); return 0; fi
        sleep 0.05
    done
    return 1
}
# wait_exit PID SECONDS: the process ends in time; its status goes to $status.
wait_exit() {
    local end=$(($(now) + $2 * 1000))
    while kill -0 "$1" 2>/dev/null; do [ "$(now)" -lt "$end" ] || return 1; sleep 0.1; done
    wait "$1"; status=$?
}
teardown() {
    ip netns pids $NS 2>/dev/null | xargs -r kill 2>/dev/null
    [ -n "${module_pid:-}" ] && kill "$module_pid" 2>/dev/null
    ip netns del $NS 2>/dev/null; ip link del $HOSTIF 2>/dev/null
    rm -rf "/etc/netns/$NS"
}
run_program() { # log, key fifo, arguments...
    ip netns exec $NS script -qfec "dotnet $root/src/bin/Debug/net10.0/ConsoleApplication1.dll ${*:3}" "$1" < "$2" > /dev/null &
}

dotnet build "$root/Robot.slnx" -nologo -v q > "$work/build.log" || { cat "$work/build.log"; echo "0 passed, 1 failed"; exit 1; }
teardown
trap 'teardown; rm -rf "$work"' EXIT
ip netns add $NS
ip link add $HOSTIF type veth peer name $NSIF
ip link set $NSIF netns $NS
ip addr add $MODULE_IP/24 dev $HOSTIF && ip link set $HOSTIF up
ip netns exec $NS ip addr add $PROG_IP/24 dev $NSIF
ip netns exec $NS ip link set $NSIF up
ip netns exec $NS ip link set lo up
mkdir -p "/etc/netns/$NS"
printf '127.0.0.1 localhost\n%s %s\n' $PROG_IP "$(hostname)" > "/etc/netns/$NS/hosts"
mkfifo "$work/keys" "$work/serial" "$work/prompt"

# No module answers yet: asked at the prompt for the address, the program gives up on DL and ends.
exec 6<> "$work/prompt"
run_program "$work/nomodule.log" "$work/prompt"
printf '%s\n9750\n' $MODULE_IP >&6
check "no module: asks for the address, then ends by itself" wait_exit $! 10
check "no module: exit status 0" [ "${status:-1}" = 0 ]
check "no module: the prompt was shown" grep -q '相手先IPV4アドレスを入力してください' "$work/nomodule.log"

exec 5<> "$work/serial"
dotnet "$root/stubs/Module/bin/Debug/net10.0/Module.dll" < "$work/serial" > "$work/module.log" 2>&1 &
module_pid=$!
sleep 1
exec 4<> "$work/keys"
run_program "$work/program.log" "$work/keys" $MODULE_IP
program_pid=$!

check "setup: DL, DE, IP, BD and the wheels stopped" \
    wait_line 0 "${STOP}DL=$PROG_IP DE=9750 IP=0 BD=3\$" 15
check "start: host name and IPv4 address shown" \
    grep -q "HOST名は:$(hostname)です。.*IPアドレスは:$PROG_IP" <(tr -d '\r\n' < "$work/program.log")

drive() { # name, key, pins while moving
    local from
    from=$(lines); printf '%s' "$2" >&4
    check "$1: $3" wait_line "$from" "^applied: $3 " 5 || return
    from=$found; start=$(now)
    check "$1: stopped by the timer" wait_line "$from" "$STOP" 5
    elapsed=$(($(now) - start))
}
drive forward f "D0=5 D1=4 D2=5 D3=4"
check "forward: the auto-stop came after about a second ($elapsed ms)" [ "$elapsed" -ge 700 -a "$elapsed" -le 2500 ]
drive back b "D0=4 D1=5 D2=4 D3=5"
drive right r "D0=5 D1=4 D2=4 D3=5"
drive left l "D0=4 D1=5 D2=5 D3=4"

# A held R key: each turn's auto-stop falls due while the next key is sent. The module must see
# only whole right turns and stops, never a mix of the two, and end stopped.
held_r() { # from
    local n=-1
    while [ "$n" != "$(lines)" ]; do n=$(lines); sleep 1; done
    tail -n +"$(($1 + 1))" "$work/module.log" | grep -vqE "$STOP|^applied: D0=5 D1=4 D2=4 D3=5 " && return 1
    tail -n 1 "$work/module.log" | grep -qE "$STOP"
}
from=$(lines); printf 'rrrrrrrrrrrrrrrrrrrr' >&4
check "held R: only whole turns and stops, then stopped" held_r "$from"

from=$(lines); printf f >&4
if check "forward again" wait_line "$from" '^applied: D0=5 D1=4 D2=5 D3=4 ' 5; then
    start=$(now); printf s >&4
    wait_line "$found" "$STOP" 5; ms=$(($(now) - start))
    check "another key stops the wheels before the second is up ($ms ms)" [ "$ms" -lt 800 ]
    wait_line "$found" "$STOP" 3   # the timer's own stop at the end of the second
fi

from=$(lines); printf 0 >&4
check "0 sets D4 high" wait_line "$from" ' D4=5 ' 5
from=$(lines); printf . >&4
check "the period key sets D4 low" wait_line "$from" ' D4=4 ' 5

printf 'line from the module\n' >&5
check "a line the module sends is shown" \
    bash -c "for i in \$(seq 50); do grep -q 'line from the module' '$work/program.log' && exit 0; sleep 0.1; done; exit 1"

from=$(lines); printf x >&4
check "X stops the wheels" wait_line "$from" "$STOP" 5
check "X ends the program" wait_exit $program_pid 10
check "X: exit status 0" [ "${status:-1}" = 0 ]

if [ $failed -gt 0 ]; then
    for f in nomodule program module; do echo "--- $f.log"; cat "$work/$f.log"; done
fi
echo "$passed passed, $failed failed"
[ $failed = 0 ]
