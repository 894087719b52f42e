/*
 * Stand-in for the Windows API that the control panel calls, for Linux under Mono.
 * Built by test.sh into stubs/win32/build/libwin32.so: LD_PRELOAD loads it for kernel32.dll, and
 * its links libuser32.so, libadvapi32.so, libAdvapi32.so, libuserenv.so, libwintrust.so and
 * libWintrust.so on LD_LIBRARY_PATH stand for the other DLLs (see stubs/env.sh).
 *
 * kernel32: events on pthreads (CreateEvent, SetEvent, CloseHandle, WaitForMultipleObjects) and
 *           GetCurrentThreadId.
 * advapi32: RegOpenKeyEx opens a key's folder in Mono's registry files (RegCloseKey closes it);
 *           RegNotifyChangeKeyValue sets the event once that folder's values change (inotify).
 * user32:   FindWindow("Shell_TrayWnd") is the owner of the X display's system tray; the inner
 *           tray windows are that same window. No desktop-switch events exist: the hook is inert.
 * userenv:  there is no Group Policy here, so the critical section is always entered.
 * wintrust: nothing here can vouch for a Windows signature, so no file is trusted.
 */
#include <ctype.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/inotify.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>
#include <X11/Xlib.h>

#define WAIT_TIMEOUT 258u
#define WAIT_FAILED 0xFFFFFFFFu
#define INFINITE 0xFFFFFFFFu
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define HKEY_LOCAL_MACHINE ((uintptr_t)0x80000002u)
#define TRUST_E_NOSIGNATURE ((int)0x800B0100u)

enum { EVENT_MAGIC = 0x45564e54, KEY_MAGIC = 0x4b455921 };

typedef struct { int magic; int manual; int signaled; } event_t;
typedef struct { int magic; char path[4096]; } regkey_t;
typedef struct { int fd; event_t *event; } watch_t;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t signaled = PTHREAD_COND_INITIALIZER;

/* kernel32 */

void *CreateEvent(void *attributes, int manualReset, int initialState, const char *name)
{
    event_t *e = calloc(1, sizeof(event_t));
    if (e) {
        e->magic = EVENT_MAGIC;
        e->manual = manualReset;
        e->signaled = initialState;
    }
    return e;
}

int SetEvent(void *handle)
{
    event_t *e = handle;
    if (!e || e->magic != EVENT_MAGIC)
        return 0;
    pthread_mutex_lock(&lock);
    e->signaled = 1;
    pthread_cond_broadcast(&signaled);
    pthread_mutex_unlock(&lock);
    return 1;
}

/* A closed event is not freed: a pending registry notification may still try to set it. */
int CloseHandle(void *handle)
{
    int *magic = handle;
    int key;
    if (!magic || (*magic != EVENT_MAGIC && *magic != KEY_MAGIC))
        return 0;
    pthread_mutex_lock(&lock);
    key = *magic == KEY_MAGIC;
    *magic = 0;
    pthread_mutex_unlock(&lock);
    if (key)
        free(handle);
    return 1;
}

unsigned GetCurrentThreadId(void)
{
    return (unsigned)syscall(SYS_gettid);
}

/* Answers the index of a signaled event (with waitAll, 0 once all are), WAIT_TIMEOUT or
 * WAIT_FAILED; an auto-reset event is reset by the wait that it ends. */
unsigned WaitForMultipleObjects(unsigned count, event_t **handles, int waitAll, unsigned milliseconds)
{
    struct timespec deadline;
    unsigned i, result = WAIT_TIMEOUT;

    if (count == 0 || !handles)
        return WAIT_FAILED;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += milliseconds / 1000;
    deadline.tv_nsec += (long)(milliseconds % 1000) * 1000000L;
    if (deadline.tv_nsec >= 1000000000L) {
        deadline.tv_sec++;
        deadline.tv_nsec -= 1000000000L;
    }

    pthread_mutex_lock(&lock);
    for (;;) {
        unsigned set = 0, first = count;
        for (i = 0; i < count; i++) {
            if (!handles[i] || handles[i]->magic != EVENT_MAGIC) {
                pthread_mutex_unlock(&lock);
                return WAIT_FAILED;
            }
            if (handles[i]->signaled) {
                set++;
                if (first == count)
                    first = i;
            }
        }
        if (waitAll ? set == count : set > 0) {
            for (i = 0; i < count; i++)
                if ((waitAll || i == first) && !handles[i]->manual)
                    handles[i]->signaled = 0;
            result = waitAll ? 0 : first;
            break;
        }
        if (milliseconds == INFINITE)
            pthread_cond_wait(&signaled, &lock);
        else if (pthread_cond_timedwait(&signaled, &lock, &deadline) == ETIMEDOUT)
            break;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* advapi32 */

int RegOpenKeyEx(uintptr_t key, const char *subKey, int options, int desired, regkey_t **result)
{
    const char *root = getenv("MONO_REGISTRY_PATH");
    struct stat st;
    regkey_t *k;
    size_t n;

    *result = NULL;
    if (key != HKEY_LOCAL_MACHINE || !subKey)
        return ERROR_INVALID_HANDLE;
    k = calloc(1, sizeof(regkey_t));
    if (!k)
        return ERROR_FILE_NOT_FOUND;
    snprintf(k->path, sizeof(k->path), "%s/LocalMachine/%s", root ? root : "/etc/mono/registry", subKey);
    for (n = strlen(k->path) - strlen(subKey); k->path[n]; n++)
        k->path[n] = k->path[n] == '\\' ? '/' : (char)tolower((unsigned char)k->path[n]);
    if (stat(k->path, &st) != 0 || !S_ISDIR(st.st_mode)) {
        free(k);
        return ERROR_FILE_NOT_FOUND;
    }
    k->magic = KEY_MAGIC;
    *result = k;
    return 0;
}

int RegCloseKey(regkey_t *key)
{
    return key && key->magic == KEY_MAGIC && CloseHandle(key) ? 0 : ERROR_INVALID_HANDLE;
}

static void *await_change(void *arg)
{
    watch_t *w = arg;
    char buffer[4096];

    while (read(w->fd, buffer, sizeof(buffer)) < 0 && errno == EINTR)
        ;
    close(w->fd);
    SetEvent(w->event);
    free(w);
    return NULL;
}

/* One-shot: the event is reset now, as Windows does when it arms the notification, and set at
 * the first change of the key's folder after this call. */
int RegNotifyChangeKeyValue(regkey_t *key, int watchSubtree, unsigned filter, event_t *event, int asynchronous)
{
    pthread_t thread;
    watch_t *w;

    if (!key || key->magic != KEY_MAGIC || !event || event->magic != EVENT_MAGIC)
        return ERROR_INVALID_HANDLE;
    w = malloc(sizeof(watch_t));
    if (!w)
        return ENOMEM;
    w->event = event;
    w->fd = inotify_init1(IN_CLOEXEC);
    if (w->fd < 0 || inotify_add_watch(w->fd, key->path, IN_CREATE | IN_MODIFY | IN_CLOSE_WRITE |
                                       IN_MOVED_TO | IN_MOVED_FROM | IN_DELETE | IN_ATTRIB) < 0) {
        int error = errno;
        if (w->fd >= 0)
            close(w->fd);
        free(w);
        return error;
    }
    pthread_mutex_lock(&lock);
    event->signaled = 0;
    pthread_mutex_unlock(&lock);
    if (!asynchronous) {
        await_change(w);
        return 0;
    }
    if (pthread_create(&thread, NULL, await_change, w) != 0) {
        close(w->fd);
        free(w);
        return EAGAIN;
    }
    pthread_detach(thread);
    return 0;
}

/* user32 */

void *FindWindow(const char *className, const char *windowName)
{
    static Display *display;
    char name[64];
    Window owner = None;

    if (!className || strcmp(className, "Shell_TrayWnd") != 0)
        return NULL;
    pthread_mutex_lock(&lock);
    if (!display)
        display = XOpenDisplay(NULL);
    if (display) {
        snprintf(name, sizeof(name), "_NET_SYSTEM_TRAY_S%d", DefaultScreen(display));
        owner = XGetSelectionOwner(display, XInternAtom(display, name, False));
    }
    pthread_mutex_unlock(&lock);
    return (void *)(uintptr_t)owner;
}

void *FindWindowEx(void *parent, void *childAfter, const char *className, const char *windowName)
{
    return parent;
}

void *SetWinEventHook(unsigned eventMin, unsigned eventMax, void *module, void *callback,
                      int processId, int threadId, unsigned flags)
{
    return (void *)1;
}

int UnhookWinEvent(void *hook)
{
    return 1;
}

/* userenv */

void *EnterCriticalPolicySection(int machine)
{
    return (void *)1;
}

int LeaveCriticalPolicySection(void *section)
{
    return 1;
}

/* wintrust */

int WinVerifyTrust(void *window, void *action, void *data)
{
    return TRUST_E_NOSIGNATURE;
}
