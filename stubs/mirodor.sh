#!/bin/bash
# Заглушка вместо установщика: собирает программу, раскладывает папку программы app/
# (Mirodor.exe и заглушки Python, агента и MetaTrader 5), запускает заглушку сервера Лекало
# (один раз) и программу под Mono с заглушкой kernel32/user32.
#   bash stubs/mirodor.sh [/open | /status | /quit | /migrate DIR [OUTFILE] | /uninstall]
#   bash stubs/mirodor.sh --test       - собрать и прогнать тесты
# Порт сервера и срок кода: MIRODOR_PORT (8765), MIRODOR_TTL (600 с); ключи сервер хранит
# в app/server_keys.json.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
stubs=$root/stubs
app=$root/app
gcc -shared -fPIC -O2 -o "$stubs/libuser32.so" "$stubs/user32.c"
chmod +x "$stubs/explorer.exe"
export LD_PRELOAD=$stubs/libuser32.so LD_LIBRARY_PATH=$stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
export MONO_IOMAP=all PATH=$stubs:$PATH
if [ "$1" = "--test" ]; then
    exec xvfb-run -a dotnet test "$root/tests/Mirodor.Tests"
fi

dotnet build "$root/src" -c Release -o "$app" -nologo -v q | grep -E " error |rror\(s\)" || true
[ -f "$app/Mirodor.exe" ]
for n in "Lecalo Link.exe" "Mirodor MT5.exe"; do cp "$stubs/python.py" "$app/$n"; chmod +x "$app/$n"; done
rm -rf "$app/sp2"
cp -r "$stubs/sp2" "$app/sp2"
mkdir -p "$app/Data"

port=${MIRODOR_PORT:-8765}
python3 - "$app/Data/agent.json" "http://127.0.0.1:$port" <<'PY'
import json, os, sys
f, s = sys.argv[1:]
d = json.load(open(f, encoding="utf-8")) if os.path.exists(f) else {}
if not d.get("server"):
    d["server"] = s
    json.dump(d, open(f, "w", encoding="utf-8"))
PY
if ! (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
    setsid python3 "$stubs/server.py" "$port" "${MIRODOR_TTL:-600}" "$app/server_keys.json" >>"$app/server.log" 2>&1 </dev/null &
    sleep 1
fi

# Без экрана - свой Xvfb (один на все запуски).
if [ -z "$DISPLAY" ]; then
    export DISPLAY=:77
    [ -e /tmp/.X77-lock ] || { setsid Xvfb :77 -screen 0 1280x800x24 -nolisten tcp >/dev/null 2>&1 </dev/null & sleep 1; }
fi
cd "$app"
exec mono "$app/Mirodor.exe" "$@"
