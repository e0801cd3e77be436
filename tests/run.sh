#!/bin/bash
# Тесты установщика: собирает ABA-Setup.exe, поднимает заглушку сервера (stubs/nginx.conf) и Xvfb,
# в каждом случае запускает установщик под Mono на архиве, который тест пакует 7zz.
# Последняя строка — «N passed, N failed»; при ошибке код выхода 1.
cd "$(dirname "$0")/.." || exit 1
repo=$PWD
dotnet build -nologo -v q || exit 1
exe=$repo/bin/Debug/net48/ABA-Setup.exe
game="ALL BOSS ARENA"
t=$(mktemp -d)
srv=$t/srv
mkdir -p "$srv" "$t/src/$game/data"
chmod 755 "$t" "$srv"   # nginx раздаёт от имени nobody

cleanup() {
    kill $ngx $xvfb 2>/dev/null
    wait 2>/dev/null
    rm -rf "$t"
}
trap cleanup EXIT

nginx -p "$srv" -c "$repo/stubs/nginx.conf" &
ngx=$!
Xvfb -displayfd 3 -nolisten tcp 3>"$t/display" 2>/dev/null &
xvfb=$!
for i in $(seq 50); do
    [ -s "$t/display" ] && (exec 3<>/dev/tcp/127.0.0.1/18080) 2>/dev/null && break
    sleep 0.2
done
kill -0 $ngx || { echo "nginx не запустился (порт 18080 занят?)"; exit 1; }
export DISPLAY=:$(cat "$t/display")
export ABA_SETUP_URL=http://127.0.0.1:18080/ABA_build.7z

# игра: исполняемый сценарий оставляет метку «launched» в своей рабочей папке
printf '#!/bin/sh\ntouch launched\n' > "$t/src/$game/$game.exe"
chmod +x "$t/src/$game/$game.exe"
head -c 300000 /dev/urandom > "$t/src/$game/data/level.bin"
echo "readme" > "$t/src/$game/readme.txt"
(cd "$t/src" && 7zz a -bso0 -bsp0 "$t/good.7z" "$game" && 7zz a -bso0 -bsp0 -xr!"$game.exe" "$t/noexe.7z" "$game") || exit 1
size=$(stat -c %s "$t/good.7z")

serve() { cp "$1" "$srv/ABA_build.7z"; }
# каждый случай ставит в свою папку $d (с пробелом в имени), журнал — $d.log
quiet() { timeout 120 mono "$exe" /quiet "$d" "$d.log"; }
last_is() { [ "$(tail -n 1 "$d.log")" = "$1" ]; }
installed() { diff -r "$t/src/$game" "$d/$game" && [ ! -e "$d/ABA_build.7z" ] && [ ! -e "$d/ABA_build.7z.part" ]; }
# Mono даёт X-окну кнопки её текст
button_is() {
    for id in $(xdotool search --name .); do [ "$(xdotool getwindowname "$id")" = "$1" ] && return 0; done
    return 1
}

test_quiet_install() {
    serve "$t/good.7z"
    quiet && last_is "RESULT OK" && installed
}

test_resume() {
    serve "$t/good.7z"
    mkdir -p "$d"
    head -c $((size / 2)) "$t/good.7z" > "$d/ABA_build.7z.part"
    : > "$srv/access.log"
    quiet && last_is "RESULT OK" && installed &&
        grep -q "\"GET /ABA_build.7z HTTP/1.1\" 206 $((size - size / 2)) " "$srv/access.log"
}

# .part от прежнего, большего архива: установщик качает заново
test_stale_part() {
    serve "$t/good.7z"
    mkdir -p "$d"
    head -c $((size + 1000)) /dev/urandom > "$d/ABA_build.7z.part"
    quiet && last_is "RESULT OK" && installed
}

test_broken_archive() {
    serve "$t/good.7z"
    printf 'XXXXXXXXXXXXXXXX' | dd of="$srv/ABA_build.7z" bs=1 seek=$((size / 2)) conv=notrunc 2>/dev/null
    quiet
    [ $? = 1 ] && grep -q "Архив повреждён" "$d.log" && [ ! -e "$d/ABA_build.7z" ]
}

test_no_game_exe() {
    serve "$t/noexe.7z"
    quiet
    [ $? = 1 ] && grep -q "После распаковки не найден $game.exe" "$d.log"
}

test_no_server() {
    ABA_SETUP_URL=http://127.0.0.1:18081/ABA_build.7z quiet
    [ $? = 1 ] && last_is "RESULT FAIL"
}

test_shot() {
    timeout 60 mono "$exe" /shot "$t/out.png" || return 1
    local dim=($(od -An -tu4 --endian=big -j16 -N8 "$t/out.png"))
    # PNG размером с окно: клиентская часть 560×300 плюс рамка
    [ "$(head -c 4 "$t/out.png" | tail -c 3)" = "PNG" ] &&
        [ "${dim[0]}" -ge 560 ] && [ "${dim[0]}" -lt 600 ] && [ "${dim[1]}" -ge 300 ] && [ "${dim[1]}" -lt 360 ]
}

test_window() {
    local pid i
    serve "$t/good.7z"
    mono "$exe" > "$d.log" 2>&1 &
    pid=$!
    timeout 30 xdotool search --sync --onlyvisible --name "^$game " > /dev/null
    sleep 1
    # поле папки в фокусе, его текст выделен; Tab: «Обзор…», две галочки, «Установить»
    xdotool type --delay 20 "$d" 2>/dev/null
    xdotool key Tab Tab Tab Tab space 2>/dev/null
    for i in $(seq 60); do button_is "Играть" && break; sleep 0.5; done
    button_is "Играть" && installed && xdotool key space 2>/dev/null
    for i in $(seq 20); do kill -0 $pid 2>/dev/null || break; sleep 0.5; done
    kill $pid 2>/dev/null && return 1
    [ -e "$d/$game/launched" ]
}

passed=0
failed=0
for name in quiet_install resume stale_part broken_archive no_game_exe no_server shot window; do
    d="$t/$name dir"
    if "test_$name"; then
        passed=$((passed + 1)); echo "ok   $name"
    else
        failed=$((failed + 1)); echo "FAIL $name"
        tail -n 20 "$d.log" 2>/dev/null
    fi
done
echo "$passed passed, $failed failed"
[ $failed = 0 ]
