#!/bin/sh
dotnet build -v q CmdLineUpdate || exit 1
app=CmdLineUpdate/bin/Debug/net10.0/CmdLineUpdate
t=$(mktemp -d)
python3 stubs/ssp_device.py 0 $t/out > $t/port &
until [ -s $t/port ]; do sleep 0.1; done
port=$(cat $t/port)
# 895 bytes (0x37F) with 0x7F in the data
python3 -c "open('$t/in', 'wb').write(bytes(range(256)) * 3 + bytes(127))"
pass=0 fail=0
check() {
    sh -c "$2" > /dev/null 2>&1
    if [ $? = $1 ]; then pass=$((pass + 1)); else fail=$((fail + 1)); echo "FAIL: $2"; fi
}
check 0 "timeout 60 $app $t/in $port 0 && cmp $t/in $t/out"
check 1 "$app $t/in $port"
check 1 "$app $t/in $port x"
check 1 "$app $t/in $port 5"
check 1 "$app $t/missing $port 0"
kill $!
rm -r $t
echo "$pass passed, $fail failed"
[ $fail = 0 ]
