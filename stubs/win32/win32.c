/* STAND-IN for the Win32 calls that the launcher and the item shop make and that Mono does not
 * have (kernel32, user32, ntdll). Built with gcc into build/libkernel32.so (found through
 * LD_PRELOAD, since Mono looks up kernel32.dll inside its own process), libuser32.so and
 * libntdll.so (found on LD_LIBRARY_PATH); see ./run. The command line and the parent process
 * are real; there are no Win32 windows under Mono, so the window calls find none. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t WCHAR;

/* kernel32 ------------------------------------------------------------ */

/* The process's own command line, its arguments joined by spaces as Windows keeps it. */
const char *GetCommandLineA(void)
{
    static char line[65536];
    static int done;
    if (!done) {
        FILE *f = fopen("/proc/self/cmdline", "rb");
        size_t n = f ? fread(line, 1, sizeof line - 1, f) : 0;
        if (f) fclose(f);
        while (n > 0 && line[n - 1] == 0) n--;
        for (size_t i = 0; i < n; i++)
            if (line[i] == 0) line[i] = ' ';
        line[n] = 0;
        done = 1;
    }
    return line;
}

/* Linux keeps no 8.3 names: an ASCII path is its own short name, any other has none (0). */
uint32_t GetShortPathNameW(const WCHAR *path, WCHAR *out, uint32_t size)
{
    uint32_t n = 0;
    while (path[n]) {
        if (path[n] > 127) return 0;
        n++;
    }
    if (n + 1 > size) return n + 1;
    memcpy(out, path, (n + 1) * sizeof(WCHAR));
    return n;
}

/* user32: no Win32 windows exist here ---------------------------------- */

int SetProcessDPIAware(void) { return 1; }
int EnumWindows(void *callback, void *param) { (void)callback; (void)param; return 1; }
uint32_t GetWindowThreadProcessId(void *h, uint32_t *pid) { (void)h; if (pid) *pid = 0; return 0; }
int IsWindowVisible(void *h) { (void)h; return 0; }
int IsWindow(void *h) { (void)h; return 0; }
int IsIconic(void *h) { (void)h; return 0; }
int GetClientRect(void *h, int *rect) { (void)h; (void)rect; return 0; }
int ClientToScreen(void *h, int *point) { (void)h; (void)point; return 0; }
int SetForegroundWindow(void *h) { (void)h; return 0; }
int ShowWindow(void *h, int cmd) { (void)h; (void)cmd; return 0; }
int ReleaseCapture(void) { return 0; }
void *FindWindowW(const WCHAR *cls, const WCHAR *title) { (void)cls; (void)title; return 0; }
intptr_t SendMessageW(void *h, int msg, intptr_t w, intptr_t l) { (void)h; (void)msg; (void)w; (void)l; return 0; }
int GetWindowLongW(void *h, int i) { (void)h; (void)i; return 0; }
int SetWindowLongW(void *h, int i, int v) { (void)h; (void)i; (void)v; return 0; }
intptr_t SetWindowLongPtrW(void *h, int i, intptr_t v) { (void)h; (void)i; (void)v; return 0; }

/* ntdll ---------------------------------------------------------------- */

/* ProcessBasicInformation (class 0) of this process: six pointer-sized fields, the last the
 * parent's id. */
int32_t NtQueryInformationProcess(void *process, int cls, intptr_t *info, uint32_t len, uint32_t *ret)
{
    (void)process;
    if (cls != 0 || len < 6 * sizeof(intptr_t)) return (int32_t)0xC0000004; /* STATUS_INFO_LENGTH_MISMATCH */
    memset(info, 0, 6 * sizeof(intptr_t));
    info[4] = getpid();
    info[5] = getppid();
    if (ret) *ret = 6 * sizeof(intptr_t);
    return 0;
}
