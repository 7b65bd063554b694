/* Stand-in for the Windows libraries user32.dll, kernel32.dll and iphlpapi.dll that the
 * launcher calls (src/Native.cs), so that it runs under Mono on Linux. Built three times, as
 * libuser32.so, libkernel32.so and libiphlpapi.so, found by Mono on LD_LIBRARY_PATH.
 * user32/kernel32: no window exists here (EnumWindows calls back for none, no foreground
 * window), hotkeys and hooks register and never fire, keys read as up, the rest succeeds.
 * iphlpapi: GetExtendedTcpTable does the real work from /proc/net/tcp and /proc/<pid>/fd. */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;

int SetProcessDPIAware(void) { return 1; }
int RegisterHotKey(void *h, int id, uint32_t mods, uint32_t vk) { return 1; }
int UnregisterHotKey(void *h, int id) { return 1; }
int EnumWindows(void *proc, void *param) { return 1; }
uint32_t GetWindowThreadProcessId(void *h, uint32_t *pid) { if (pid) *pid = 0; return 0; }
int IsWindowVisible(void *h) { return 0; }
int GetWindowTextW(void *h, uint16_t *s, int max) { if (s && max > 0) s[0] = 0; return 0; }
int GetWindowText(void *h, uint16_t *s, int max) { return GetWindowTextW(h, s, max); }
int GetWindowTextLengthW(void *h) { return 0; }
int GetWindowTextLength(void *h) { return 0; }
int GetWindowLong(void *h, int index) { return 0; }
int SetWindowLong(void *h, int index, int value) { return 0; }
int ShowWindow(void *h, int cmd) { return 1; }
int SetWindowPos(void *h, void *after, int x, int y, int cx, int cy, uint32_t flags) { return 1; }
int GetClientRect(void *h, RECT *r) { if (r) memset(r, 0, sizeof *r); return 1; }
int ClientToScreen(void *h, POINT *p) { return 1; }
int SetForegroundWindow(void *h) { return 1; }
void *GetForegroundWindow(void) { return 0; }
int SetCursorPos(int x, int y) { return 1; }
void mouse_event(uint32_t flags, uint32_t dx, uint32_t dy, uint32_t data, uintptr_t extra) { }
void keybd_event(uint8_t vk, uint8_t scan, uint32_t flags, uintptr_t extra) { }
int16_t GetAsyncKeyState(int vk) { return 0; }
int16_t GetKeyState(int vk) { return 0; }
void *SetWindowsHookEx(int id, void *proc, void *mod, uint32_t thread) { return (void *)1; }
void *SetWindowsHookExW(int id, void *proc, void *mod, uint32_t thread) { return (void *)1; }
int UnhookWindowsHookEx(void *hook) { return 1; }
intptr_t CallNextHookEx(void *hook, int code, intptr_t w, intptr_t l) { return 0; }
void *GetModuleHandle(const void *name) { return (void *)1; }
void *GetModuleHandleW(const void *name) { return (void *)1; }

/* MIB_TCPROW_OWNER_PID; addresses and ports in network byte order, as in /proc/net/tcp once
 * its hex words are read as host integers (little-endian machine). */
typedef struct { uint32_t state, local_addr, local_port, remote_addr, remote_port, pid; } ROW;

/* owner of a socket inode: the process that has it open among its file descriptors */
static uint32_t owner(unsigned long inode)
{
    char want[64], path[600], link[64];
    snprintf(want, sizeof want, "socket:[%lu]", inode);
    DIR *proc = opendir("/proc");
    struct dirent *p;
    uint32_t found = 0;
    while (!found && proc && (p = readdir(proc))) {
        if (p->d_name[0] < '0' || p->d_name[0] > '9') continue;
        snprintf(path, sizeof path, "/proc/%s/fd", p->d_name);
        DIR *fds = opendir(path);
        struct dirent *f;
        while (fds && (f = readdir(fds))) {
            snprintf(path, sizeof path, "/proc/%s/fd/%s", p->d_name, f->d_name);
            ssize_t n = readlink(path, link, sizeof link - 1);
            if (n > 0) { link[n] = 0; if (!strcmp(link, want)) { found = (uint32_t)atoi(p->d_name); break; } }
        }
        if (fds) closedir(fds);
    }
    if (proc) closedir(proc);
    return found;
}

static uint32_t net_port(unsigned p) { return ((p & 0xff) << 8) | ((p >> 8) & 0xff); }

/* TCP_TABLE_OWNER_PID_ALL for AF_INET only; other tables are refused. */
uint32_t GetExtendedTcpTable(void *table, uint32_t *size, int order, uint32_t af, int cls, uint32_t reserved)
{
    /* Linux TCP states 1..11 to the Windows MIB_TCP_STATE numbers */
    static const uint32_t states[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 9, 2, 10 };
    if (af != 2 || cls != 5 || !size) return 87;           /* ERROR_INVALID_PARAMETER */
    FILE *f = fopen("/proc/net/tcp", "r");
    if (!f) return 1;
    char line[512];
    ROW *rows = NULL;
    uint32_t n = 0;
    fgets(line, sizeof line, f);
    while (fgets(line, sizeof line, f)) {
        unsigned la, lp, ra, rp, st;
        unsigned long inode;
        if (sscanf(line, " %*d: %x:%x %x:%x %x %*x:%*x %*x:%*x %*x %*u %*u %lu", &la, &lp, &ra, &rp, &st, &inode) != 6)
            continue;
        rows = realloc(rows, (n + 1) * sizeof *rows);
        rows[n].state = st < 12 ? states[st] : 0;
        rows[n].local_addr = la; rows[n].local_port = net_port(lp);
        rows[n].remote_addr = ra; rows[n].remote_port = net_port(rp);
        rows[n].pid = inode ? owner(inode) : 0;
        n++;
    }
    fclose(f);
    uint32_t need = 4 + n * sizeof(ROW);
    if (!table || *size < need) { *size = need; free(rows); return 122; }   /* ERROR_INSUFFICIENT_BUFFER */
    memcpy(table, &n, 4);
    if (n) memcpy((char *)table + 4, rows, n * sizeof(ROW));
    *size = need;
    free(rows);
    return 0;
}
