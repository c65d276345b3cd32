# Заглушка: агент Лекало (sp2.agent) — вход по коду («login --json») и фоновый агент.
# Пути считаются от расположения этого файла: Data = папка над пакетом sp2 + "/Data".
import fcntl
import json
import os
import sys
import threading
import time
import urllib.error
import urllib.parse
import urllib.request

HERE = os.path.dirname(os.path.abspath(__file__))
APP = os.path.dirname(HERE)
DATA = os.path.join(APP, "Data")
AGENT_JSON = os.path.join(DATA, "agent.json")
STATUS_JSON = os.path.join(DATA, "agent_status.json")
LOCK_FILE = os.path.join(DATA, "agent.log")  # замок - на журнале агента: файл из числа файлов программы
QF_WATCH = os.path.join(DATA, "qf_watch.json")
MT5_LIST = os.path.join(HERE, "mt5.json")
DEFAULT_SERVER = "https://mirodor.example"
TIMEOUT = 5

out_lock = threading.Lock()


def log(text):
    print("агент: " + text, file=sys.stderr, flush=True)


def read_json(path, default):
    try:
        with open(path, encoding="utf-8") as f:
            return json.load(f)
    except (OSError, ValueError):
        return default


def write_json(path, obj):
    os.makedirs(DATA, exist_ok=True)
    tmp = path + ".tmp"
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(obj, f, ensure_ascii=False, indent=1)
    os.replace(tmp, path)


def load_config():
    cfg = read_json(AGENT_JSON, {})
    return cfg if isinstance(cfg, dict) else {}


def server_url():
    return (load_config().get("server") or DEFAULT_SERVER).rstrip("/")


class NetError(Exception):
    """Сервер недоступен (нет соединения, тайм-аут)."""


def request(method, url):
    """Возвращает (HTTP-статус, разобранный JSON или {}). Нет связи — NetError."""
    data = b"" if method == "POST" else None
    req = urllib.request.Request(url, data=data, method=method)
    try:
        with urllib.request.urlopen(req, timeout=TIMEOUT) as r:
            status, body = r.status, r.read()
    except urllib.error.HTTPError as e:
        status, body = e.code, e.read()
    except urllib.error.URLError as e:
        raise NetError(str(e.reason))
    except Exception as e:  # тайм-аут, обрыв соединения, испорченный ответ
        raise NetError(str(e) or type(e).__name__)
    try:
        obj = json.loads(body.decode("utf-8"))
    except ValueError:
        obj = {"error": body.decode("utf-8", "replace").strip()}
    return status, obj if isinstance(obj, dict) else {}


# ---------- вход по коду ----------

def emit(obj):
    line = json.dumps(obj, ensure_ascii=False)
    with out_lock:
        try:
            sys.stdout.write(line + "\n")
            sys.stdout.flush()
        except (BrokenPipeError, ValueError):
            os._exit(0)


def login_main():
    wake = threading.Event()
    want_new = threading.Event()

    def read_stdin():
        for line in sys.stdin:
            cmd = line.strip().lower()
            if cmd == "new":
                want_new.set()
                wake.set()
            elif cmd == "stop":
                break
        # «stop» или конец ввода — выходим сразу, не дожидаясь сетевого запроса
        with out_lock:
            log("вход прерван")
            os._exit(0)

    threading.Thread(target=read_stdin, daemon=True).start()
    server = server_url()
    code, deadline = None, 0.0
    need_code, idle = True, False

    def pause(seconds):
        wake.wait(seconds)
        wake.clear()

    while True:
        if want_new.is_set():
            want_new.clear()
            need_code, idle = True, False
        if idle:
            pause(3600)
            continue
        if need_code:
            try:
                status, ans = request("POST", server + "/api/code")
            except NetError as e:
                emit({"ev": "net", "text": "нет связи с сервером: " + str(e)})
                pause(3)
                continue
            if status != 200 or not ans.get("code"):
                left = max(0, int(deadline - time.monotonic())) if code else 0
                emit({"ev": "error", "status": status,
                      "text": str(ans.get("error") or "сервер ответил ошибкой"),
                      "waiting": left})
                need_code = False
                idle = left == 0  # старый код ещё действует — продолжаем ждать его
                continue
            code = ans["code"]
            ttl = int(ans.get("ttl") or 0)
            deadline = time.monotonic() + ttl
            need_code = False
            emit({"ev": "code", "code": code, "url": ans.get("url", ""), "ttl": ans.get("ttl")})
            log("получен код %s на %d с" % (code, ttl))
            pause(1)
            continue
        if time.monotonic() >= deadline:
            emit({"ev": "expired"})
            idle = True
            continue
        try:
            status, ans = request("GET", server + "/api/poll?" + urllib.parse.urlencode({"code": code}))
        except NetError as e:
            emit({"ev": "net", "text": "нет связи с сервером: " + str(e)})
            pause(3)
            continue
        if want_new.is_set():
            continue  # ответ по старому коду больше не нужен
        if status == 200 and ans.get("state") == "done":
            cfg = load_config()
            cfg = {"server": cfg.get("server") or DEFAULT_SERVER,
                   "login": ans.get("login", ""), "key": ans.get("key", "")}
            write_json(AGENT_JSON, cfg)
            emit({"ev": "done", "login": cfg["login"]})
            with out_lock:
                os._exit(0)
        elif status == 200:
            emit({"ev": "wait"})
            pause(1)
        elif status in (404, 410):
            log("сервер не принимает код %s (HTTP %d)" % (code, status))
            emit({"ev": "expired"})
            idle = True
        else:
            log("опрос: HTTP %d %s" % (status, ans.get("error", "")))
            pause(3)


# ---------- фоновый агент ----------

def host_alive():
    pid = os.environ.get("SP2_HOST_PID", "").strip()
    if not pid:
        return True
    try:
        os.kill(int(pid), 0)
    except ProcessLookupError:
        return False
    except (PermissionError, ValueError):
        return True
    return True


def collect_terminals():
    terminals, problems = [], {}
    items = read_json(MT5_LIST, [])
    for t in items if isinstance(items, list) else []:
        if not isinstance(t, dict) or not t.get("name"):
            continue
        if t.get("problem"):
            problems[t["name"]] = t["problem"]
        else:
            terminals.append(t["name"])
    return terminals, problems


def collect_files():
    result = []
    items = read_json(QF_WATCH, [])
    for it in items if isinstance(items, list) else []:
        if not isinstance(it, dict):
            continue
        path = str(it.get("path", ""))
        full = path if os.path.isabs(path) else os.path.join(APP, path)
        try:
            at, state, err = int(os.path.getmtime(full)), "ok", ""
        except OSError:
            at, state, err = 0, "miss", "файл не найден"
        result.append({"symbol": it.get("symbol", ""), "at": at, "state": state,
                       "err": err, "path": path})
    return result


def write_status(server_state, error):
    terminals, problems = collect_terminals()
    write_json(STATUS_JSON, {
        "pid": os.getpid(), "server": server_state, "error": error,
        "timestamp": int(time.time()), "terminals": terminals,
        "problems": problems, "queued_files": collect_files()})


def agent_main():
    cfg = load_config()
    key = str(cfg.get("key") or "")
    if not key:
        log("нет ключа в agent.json — сначала войдите")
        return 2
    if not os.environ.get("SP2_MT5_EXE"):
        log("не задана переменная SP2_MT5_EXE")
        return 9
    os.makedirs(DATA, exist_ok=True)
    lock = open(LOCK_FILE, "a")
    try:
        fcntl.flock(lock, fcntl.LOCK_EX | fcntl.LOCK_NB)
    except OSError:
        log("агент этой папки уже запущен")
        return 4
    server = (cfg.get("server") or DEFAULT_SERVER).rstrip("/")
    stop = threading.Event()

    def read_stdin():
        for line in sys.stdin:
            if line.strip().lower() == "stop":
                break
        stop.set()

    threading.Thread(target=read_stdin, daemon=True).start()
    write_status("start", "")
    log("запущен, сервер %s" % server)
    while True:  # первая проверка ключа делается всегда, даже если ввод уже закрыт
        if not host_alive():
            log("основная программа завершилась")
            break
        try:
            status, ans = request("GET", server + "/api/check?" + urllib.parse.urlencode({"key": key}))
            if status == 403:
                log("сервер не принял ключ: %s" % ans.get("error", ""))
                return 3
            if status == 200:
                state, error = "ok", ""
            else:
                state, error = "net", "сервер ответил ошибкой %d" % status
        except NetError as e:
            state, error = "net", "нет связи с сервером: " + str(e)
        if stop.is_set():
            break
        write_status(state, error)
        if stop.wait(2):
            break
    log("остановлен")
    return 0


def main():
    args = sys.argv[1:]
    if args and args[0] == "login":
        login_main()
        return 0
    return agent_main()


if __name__ == "__main__":
    sys.exit(main())
