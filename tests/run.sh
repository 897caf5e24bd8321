#!/usr/bin/env bash
# Builds the launcher and the stand-ins, then runs CalveTo.exe under Mono as a player does:
# each run in a fresh client folder with its own HOME (Mono keeps the registry there),
# with no standard input, and checks what it printed, logged and set.
set -u
top=$(cd "$(dirname "$0")/.." && pwd)
bin=$top/src/CalveTo/bin/Debug/net48
dotnet build "$top/src/CalveTo" -nologo -v q >/dev/null || { echo "build failed"; exit 1; }
make -s -C "$top/stubs" OUT="$bin" || exit 1
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
pass=0 fail=0
check() { if grep -Eq -- "$2" "$3"; then pass=$((pass + 1)); else fail=$((fail + 1)); echo "FAIL: $1"; fi; }
absent() { if grep -Eq -- "$2" "$3"; then fail=$((fail + 1)); echo "FAIL: $1"; else pass=$((pass + 1)); fi; }

# new_client NAME FILES...: a client folder holding CalveTo.exe and the files named from the build
new_client() { dir=$tmp/$1; mkdir -p "$dir"; for f in CalveTo.exe "${@:2}"; do cp "$bin/$f" "$dir/"; done; }
# launch [command...]: runs the launcher in $dir with HOME=$dir and no standard input
launch() { (cd "$dir" && HOME="$dir" "$@" mono CalveTo.exe <&- >out 2>&1); }
flags() { echo "$dir/.mono/registry/CurrentUser/software/microsoft/windows nt/currentversion/appcompatflags/layers/values.xml"; }

# 1 and 2: the game is started with the server, its window reported, its exit awaited; the flag is set
new_client play darkeden.exe libuser32.so
launch xvfb-run -a
window=$(sed -n 's/^window //p' "$dir/out")
check "game started in the client folder with the server" "^$dir/darkeden.exe NEWSTART Vellerix\(203\.0\.113\.20:9909\)$" "$dir/out"
check "DarkEden window reported" "游戏窗口已就绪（句柄 ${window:-none}）" "$dir/out"
check "game's exit reported" "^游戏已退出。" "$dir/out"
check "steps logged with times" "^[0-9]{2}:[0-9]{2}:[0-9]{2} \[2/3\] 启动: darkeden.exe NEWSTART" "$dir/launcher.log"
check "16-bit flag set under the game's full path" "name=\"$dir/darkeden.exe\"" "$(flags)"
check "16-bit flag value" ">~ 16BITCOLOR<" "$(flags)"

# 2 and 5: a flag that holds 16BITCOLOR stays; with no display the game is gone before its window
new_client nodisplay darkeden.exe libuser32.so
mkdir -p "$(dirname "$(flags)")"
printf '<values>\n<value name="%s"\ntype="string">~ 16BITCOLOR DPIUNAWARE</value>\n</values>' "$dir/darkeden.exe" > "$(flags)"
launch env -u DISPLAY
check "a flag with 16BITCOLOR is left as it was" ">~ 16BITCOLOR DPIUNAWARE<" "$(flags)"
check "game gone before its window" "^游戏进程已退出。" "$dir/out"

# 3: no darkeden.exe
new_client missing
launch
check "game missing" "^\[错误\] 找不到 darkeden\.exe" "$dir/out"
absent "no game started when it is missing" "\[2/3\]" "$dir/out"

# 4: darkeden.exe is there but cannot be started
new_client noexec darkeden.exe
chmod -x "$dir/darkeden.exe"
launch
check "start failure reported" "^\[错误\] 启动失败: " "$dir/out"

echo "$pass passed, $fail failed"
[ "$fail" -eq 0 ]
