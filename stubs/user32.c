/* Заглушка вместо kernel32 и user32 Windows для запуска под Mono на Linux:
   процессы берутся из /proc, окон нет.
   Сборка: gcc -shared -fPIC -O2 -o stubs/libuser32.so stubs/user32.c
   Наружу видны только имена Win32, остальное static (библиотека идёт в LD_PRELOAD). */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <dirent.h>
#include <signal.h>
#include <time.h>
#include <unistd.h>
#include <limits.h>
#include <sys/syscall.h>

#define MAGIC_PROC 0x434f5250u /* "PROC" */
#define MAGIC_SNAP 0x50414e53u /* "SNAP" */
#define MAGIC_JOB  0x21424f4au /* "JOB!" */

typedef struct { uint32_t magic; int pid; unsigned long long start; } proc_h;
typedef struct { uint32_t magic; int n, pos; int *pids; } snap_h;

/* раскладка PROCESSENTRY32W, как её маршалит C# на x86_64 */
typedef struct {
    uint32_t dwSize, cntUsage, th32ProcessID;
    uintptr_t th32DefaultHeapID;
    uint32_t th32ModuleID, cntThreads, th32ParentProcessID;
    int32_t pcPriClassBase;
    uint32_t dwFlags;
    uint16_t szExeFile[260];
} PROCESSENTRY32W;

static uint32_t job_dummy = MAGIC_JOB;

/* читает /proc/PID/stat: состояние, родитель, время старта, имя comm */
static int read_stat(int pid, char *state, int *ppid, unsigned long long *start, char *comm, size_t commsz)
{
    char path[64], buf[4096];
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n] = 0;
    char *l = strchr(buf, '('), *r = strrchr(buf, ')');
    if (!l || !r || r < l) return 0;
    if (comm && commsz) {
        size_t k = (size_t)(r - l - 1) < commsz - 1 ? (size_t)(r - l - 1) : commsz - 1;
        memcpy(comm, l + 1, k);
        comm[k] = 0;
    }
    /* после ')' идут поля с 3-го: состояние, родитель, ... старт (22-е) */
    char *tok, *save = NULL;
    int field = 3;
    for (tok = strtok_r(r + 1, " ", &save); tok; tok = strtok_r(NULL, " ", &save), field++) {
        if (field == 3 && state) *state = tok[0];
        else if (field == 4 && ppid) *ppid = atoi(tok);
        else if (field == 22) { if (start) *start = strtoull(tok, NULL, 10); return 1; }
    }
    return 0;
}

/* процесс по ручке ещё жив и тот же самый (не зомби) */
static int alive(proc_h *p)
{
    char st = 0;
    unsigned long long start = 0;
    if (!read_stat(p->pid, &st, NULL, &start, NULL, 0)) return 0;
    return start == p->start && st != 'Z' && st != 'X';
}

static proc_h *as_proc(void *h)
{
    return (h && *(uint32_t *)h == MAGIC_PROC) ? h : NULL;
}

/* путь образа: первый аргумент на ".exe" (абсолютный от cwd), иначе /proc/PID/exe */
static int image_path(int pid, char *out, size_t outsz)
{
    char path[64], buf[32768];
    snprintf(path, sizeof path, "/proc/%d/cmdline", pid);
    FILE *f = fopen(path, "r");
    if (f) {
        size_t n = fread(buf, 1, sizeof buf - 1, f);
        fclose(f);
        buf[n] = 0;
        for (size_t i = 0; i < n; i += strlen(buf + i) + 1) {
            char *a = buf + i;
            size_t len = strlen(a);
            if (len < 4 || strcasecmp(a + len - 4, ".exe") != 0) continue;
            if (a[0] == '/') { snprintf(out, outsz, "%s", a); return 1; }
            char cwd[PATH_MAX];
            snprintf(path, sizeof path, "/proc/%d/cwd", pid);
            ssize_t k = readlink(path, cwd, sizeof cwd - 1);
            if (k <= 0) break;
            cwd[k] = 0;
            snprintf(out, outsz, "%s%s%s", cwd, strcmp(cwd, "/") ? "/" : "", a);
            return 1;
        }
    }
    snprintf(path, sizeof path, "/proc/%d/exe", pid);
    ssize_t k = readlink(path, out, outsz - 1);
    if (k <= 0) return 0;
    out[k] = 0;
    return 1;
}

/* UTF-8 -> UTF-16; возвращает длину без NUL, пишет только если влезает в cap (с NUL) */
static size_t to_utf16(const char *s, uint16_t *out, size_t cap)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    uint16_t tmp[2 * PATH_MAX + 2];
    while (*p && n + 2 < sizeof tmp / sizeof tmp[0]) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        else if (c >= 0x80) c = 0xFFFD; /* одиночный байт продолжения */
        for (; more && (*p & 0xC0) == 0x80; more--) c = (c << 6) | (*p++ & 0x3F);
        if (more) c = 0xFFFD; /* оборванная последовательность */
        if (c >= 0x10000) {
            c -= 0x10000;
            tmp[n++] = 0xD800 | (c >> 10);
            tmp[n++] = 0xDC00 | (c & 0x3FF);
        } else tmp[n++] = (uint16_t)c;
    }
    if (out && n + 1 <= cap) { memcpy(out, tmp, n * 2); out[n] = 0; }
    return n;
}

/* ---------- kernel32 ---------- */

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }

void *OpenProcess(uint32_t access, int inherit, int pid)
{
    (void)access; (void)inherit;
    unsigned long long start;
    if (pid <= 0 || !read_stat(pid, NULL, NULL, &start, NULL, 0)) return NULL;
    proc_h *p = malloc(sizeof *p);
    if (!p) return NULL;
    p->magic = MAGIC_PROC; p->pid = pid; p->start = start;
    return p;
}

int CloseHandle(void *h)
{
    if (h && h != (void *)-1 && h != &job_dummy) {
        uint32_t m = *(uint32_t *)h;
        if (m == MAGIC_SNAP) { free(((snap_h *)h)->pids); ((snap_h *)h)->magic = 0; free(h); }
        else if (m == MAGIC_PROC) { ((proc_h *)h)->magic = 0; free(h); }
    }
    return 1;
}

int TerminateProcess(void *h, uint32_t code)
{
    (void)code;
    proc_h *p = as_proc(h);
    if (!p || !alive(p)) return 0;
    return kill(p->pid, SIGKILL) == 0;
}

uint32_t WaitForSingleObject(void *h, uint32_t ms)
{
    proc_h *p = as_proc(h);
    if (!p) return 0xFFFFFFFFu; /* WAIT_FAILED */
    struct timespec t0, t;
    clock_gettime(CLOCK_MONOTONIC, &t0);
    for (;;) {
        if (!alive(p)) return 0; /* WAIT_OBJECT_0 */
        clock_gettime(CLOCK_MONOTONIC, &t);
        long long el = (t.tv_sec - t0.tv_sec) * 1000LL + (t.tv_nsec - t0.tv_nsec) / 1000000;
        if (ms != 0xFFFFFFFFu && el >= ms) return 0x102; /* WAIT_TIMEOUT */
        usleep(10000);
    }
}

void *CreateJobObjectW(void *attrs, const uint16_t *name) { (void)attrs; (void)name; return &job_dummy; }
int SetInformationJobObject(void *job, int cls, void *info, uint32_t len) { (void)job; (void)cls; (void)info; (void)len; return 1; }
int AssignProcessToJobObject(void *job, void *proc) { (void)job; (void)proc; return 1; }

void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid)
{
    (void)flags; (void)pid;
    DIR *d = opendir("/proc");
    if (!d) return (void *)-1; /* INVALID_HANDLE_VALUE */
    snap_h *s = calloc(1, sizeof *s);
    int cap = 0;
    struct dirent *e;
    while (s && (e = readdir(d))) {
        char *end;
        long v = strtol(e->d_name, &end, 10);
        if (*end || v <= 0) continue;
        if (s->n == cap) {
            int *np = realloc(s->pids, (cap = cap ? cap * 2 : 256) * sizeof(int));
            if (!np) break;
            s->pids = np;
        }
        s->pids[s->n++] = (int)v;
    }
    closedir(d);
    if (!s) return (void *)-1;
    s->magic = MAGIC_SNAP;
    return s;
}

int Process32NextW(void *h, PROCESSENTRY32W *pe)
{
    snap_h *s = h;
    if (!s || s == (void *)-1 || s->magic != MAGIC_SNAP || !pe) return 0;
    while (s->pos < s->n) {
        int pid = s->pids[s->pos++], ppid = 0;
        char comm[64], img[PATH_MAX];
        if (!read_stat(pid, NULL, &ppid, NULL, comm, sizeof comm)) continue; /* исчез */
        const char *name = comm; /* запасное имя для потоков ядра */
        if (image_path(pid, img, sizeof img)) {
            char *b = strrchr(img, '/');
            name = b ? b + 1 : img;
        }
        uint32_t size = pe->dwSize;
        memset(pe, 0, sizeof *pe);
        pe->dwSize = size;
        pe->th32ProcessID = (uint32_t)pid;
        pe->th32ParentProcessID = (uint32_t)ppid;
        pe->cntThreads = 1;
        if (to_utf16(name, pe->szExeFile, 260) >= 260) pe->szExeFile[0] = 0;
        return 1;
    }
    return 0;
}

int Process32FirstW(void *h, PROCESSENTRY32W *pe)
{
    snap_h *s = h;
    if (!s || s == (void *)-1 || s->magic != MAGIC_SNAP) return 0;
    s->pos = 0;
    return Process32NextW(h, pe);
}

int QueryFullProcessImageNameW(void *h, uint32_t flags, uint16_t *buf, uint32_t *size)
{
    (void)flags;
    proc_h *p = as_proc(h);
    char img[PATH_MAX];
    if (!p || !size || !alive(p) || !image_path(p->pid, img, sizeof img)) return 0;
    size_t n = to_utf16(img, buf, *size);
    if (!buf || n + 1 > *size) return 0;
    *size = (uint32_t)n;
    return 1;
}

int GetProcessTimes(void *h, int64_t *creation, int64_t *exit_, int64_t *kernel, int64_t *user)
{
    proc_h *p = as_proc(h);
    if (!p || !alive(p)) return 0;
    unsigned long long btime = 0;
    char line[256];
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
        if (sscanf(line, "btime %llu", &btime) == 1) break;
    fclose(f);
    long clk = sysconf(_SC_CLK_TCK);
    if (clk <= 0) clk = 100;
    /* FILETIME: сотни наносекунд от 1601-01-01 UTC */
    int64_t t = 116444736000000000LL + (int64_t)btime * 10000000LL
              + (int64_t)(p->start * 10000000ULL / (unsigned long long)clk);
    if (creation) *creation = t;
    if (exit_) *exit_ = 0;
    if (kernel) *kernel = 0;
    if (user) *user = 0;
    return 1;
}

/* ---------- user32: окон нет ---------- */

int AllowSetForegroundWindow(int pid) { (void)pid; return 1; }
int EnumWindows(void *cb, intptr_t l) { (void)cb; (void)l; return 1; }
uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid) { (void)hwnd; if (pid) *pid = 0; return 0; }
int IsWindowVisible(void *hwnd) { (void)hwnd; return 0; }
int GetWindowTextLengthW(void *hwnd) { (void)hwnd; return 0; }
int GetClassNameW(void *hwnd, uint16_t *buf, int size) { (void)hwnd; if (buf && size > 0) buf[0] = 0; return 0; }
int IsIconic(void *hwnd) { (void)hwnd; return 0; }
int ShowWindow(void *hwnd, int cmd) { (void)hwnd; (void)cmd; return 0; }
int SetForegroundWindow(void *hwnd) { (void)hwnd; return 0; }
void *GetForegroundWindow(void) { return NULL; }
int BringWindowToTop(void *hwnd) { (void)hwnd; return 0; }
int AttachThreadInput(uint32_t a, uint32_t b, int attach) { (void)a; (void)b; (void)attach; return 0; }
int FlashWindowEx(void *info) { (void)info; return 0; }
