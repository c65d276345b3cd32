# Заглушка: сервер Лекало (коды входа, подтверждение компьютера, проверка ключей).
# Запуск: python3 server.py ПОРТ [СРОК_КОДА_В_СЕКУНДАХ [ФАЙЛ_КЛЮЧЕЙ]]; коды - только в памяти,
# ключи - ещё и в файле ключей, если он задан (без него после перезапуска сервер ключей не знает).
import html
import json
import secrets
import sys
import threading
import time
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

TTL = 600
ALPHABET = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"
lock = threading.Lock()
codes = {}  # код -> {"deadline": время окончания, "login": логин или None}
keys = {}   # ключ -> логин
KEYS_FILE = None


def new_code():
    part = lambda: "".join(secrets.choice(ALPHABET) for _ in range(4))
    return part() + "-" + part()


def code_state(code):
    """Возвращает (состояние, запись): unknown, expired, wait или confirmed."""
    rec = codes.get(code)
    if rec is None:
        return "unknown", None
    if rec["login"] is None and time.monotonic() >= rec["deadline"]:
        return "expired", rec
    return ("confirmed" if rec["login"] else "wait"), rec


def page(title, body):
    return ("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>%s</title></head>"
            "<body><h1>%s</h1>%s</body></html>" % (html.escape(title), html.escape(title), body))


class Handler(BaseHTTPRequestHandler):
    def send(self, status, data, ctype):
        raw = data.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype + "; charset=utf-8")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def send_json(self, status, obj):
        self.send(status, json.dumps(obj, ensure_ascii=False), "application/json")

    def send_html(self, status, title, body=""):
        self.send(status, page(title, body), "text/html")

    def log_message(self, fmt, *args):
        sys.stderr.write("сервер: %s\n" % (fmt % args))

    def query(self):
        parts = urllib.parse.urlsplit(self.path)
        q = urllib.parse.parse_qs(parts.query)
        return parts.path, {k: v[0] for k, v in q.items()}

    def do_GET(self):
        path, q = self.query()
        code = q.get("code", "").strip().upper()
        if path == "/connect":
            with lock:
                state, rec = code_state(code)
            if state in ("unknown", "expired"):
                return self.send_html(410, "Код больше не действует",
                                      "<p>Запросите в программе новый код.</p>")
            if state == "confirmed":
                return self.send_html(200, "Код %s уже подтверждён" % code,
                                      "<p>Учётная запись: %s</p>" % html.escape(rec["login"]))
            form = ("<p>Код компьютера: <b>%s</b></p>"
                    "<form method=\"post\" action=\"/connect\">"
                    "<input type=\"hidden\" name=\"code\" value=\"%s\">"
                    "<p>Учётная запись: <input type=\"text\" name=\"login\"></p>"
                    "<button type=\"submit\">Подключить этот компьютер</button></form>"
                    % (html.escape(code), html.escape(code)))
            return self.send_html(200, "Подключение компьютера", form)
        if path == "/api/poll":
            with lock:
                state, rec = code_state(code)
                if state == "confirmed":
                    key = secrets.token_urlsafe(32)
                    keys[key] = rec["login"]
                    if KEYS_FILE:
                        with open(KEYS_FILE, "w", encoding="utf-8") as f:
                            json.dump(keys, f)
                    del codes[code]
                    return self.send_json(200, {"state": "done", "login": rec["login"], "key": key})
            if state == "unknown":
                return self.send_json(404, {"error": "код не найден"})
            if state == "expired":
                return self.send_json(410, {"error": "код больше не действует"})
            return self.send_json(200, {"state": "wait"})
        if path == "/api/check":
            with lock:
                login = keys.get(q.get("key", ""))
            if login is None:
                return self.send_json(403, {"error": "ключ не принят"})
            return self.send_json(200, {"login": login})
        if path == "/charts":
            return self.send_html(200, "Лекало: графики", "<p>Здесь будет окно графиков.</p>")
        self.send_json(404, {"error": "не найдено"})

    def do_POST(self):
        path, _ = self.query()
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length).decode("utf-8", "replace") if length > 0 else ""
        if path == "/api/code":
            code = new_code()
            with lock:
                codes[code] = {"deadline": time.monotonic() + TTL, "login": None}
            host = self.headers.get("Host") or "127.0.0.1:%d" % self.server.server_port
            url = "http://%s/connect?code=%s" % (host, code)
            return self.send_json(200, {"code": code, "url": url, "ttl": TTL})
        if path == "/connect":
            form = {k: v[0] for k, v in urllib.parse.parse_qs(body).items()}
            code = form.get("code", "").strip().upper()
            login = form.get("login", "").strip()
            with lock:
                state, rec = code_state(code)
                if state in ("unknown", "expired"):
                    return self.send_html(410, "Код больше не действует",
                                          "<p>Запросите в программе новый код.</p>")
                if not login:
                    return self.send_html(400, "Не указана учётная запись",
                                          "<p>Вернитесь назад и введите логин.</p>")
                if state == "wait":
                    rec["login"] = login
            return self.send_html(200, "Готово: компьютер подключён к учётной записи %s" % rec["login"])
        self.send_json(404, {"error": "не найдено"})


def main():
    global TTL, KEYS_FILE
    if len(sys.argv) < 2:
        print("использование: server.py ПОРТ [СРОК_КОДА_В_СЕКУНДАХ [ФАЙЛ_КЛЮЧЕЙ]]", file=sys.stderr)
        return 2
    port = int(sys.argv[1])
    if len(sys.argv) > 2:
        TTL = int(sys.argv[2])
    if len(sys.argv) > 3:
        KEYS_FILE = sys.argv[3]
        try:
            with open(KEYS_FILE, encoding="utf-8") as f:
                keys.update(json.load(f))
        except (OSError, ValueError):
            pass
    srv = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    srv.daemon_threads = True
    print("сервер Лекало: http://127.0.0.1:%d, срок кода %d с" % (port, TTL), file=sys.stderr, flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass
    return 0


if __name__ == "__main__":
    sys.exit(main())
