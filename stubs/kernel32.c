/* Stand-in for Windows' Kernel32: \\.\pipe\NAME is the FIFO /tmp/NAME. */
#include <fcntl.h>
#include <pthread.h>
#include <semaphore.h>
#include <signal.h>
#include <stdint.h>
#include <unistd.h>

typedef int (*HandlerRoutine)(int ctrlType);

static HandlerRoutine handler;
static sem_t pending;
static volatile sig_atomic_t event;

static void onSignal(int sig)
{
    event = sig == SIGINT ? 0 : 2; /* CTRL_C_EVENT, CTRL_CLOSE_EVENT */
    sem_post(&pending);
}

/* The handler runs on this thread, not in the signal handler. */
static void *dispatch(void *unused)
{
    for (;;)
    {
        if (sem_wait(&pending) == 0 && handler)
            handler(event);
    }
    return unused;
}

int SetConsoleCtrlHandler(HandlerRoutine h, int add)
{
    static pthread_t thread;
    handler = add ? h : 0;
    if (!thread)
    {
        sem_init(&pending, 0, 0);
        pthread_create(&thread, 0, dispatch, 0);
        signal(SIGINT, onSignal);
        signal(SIGTERM, onSignal);
    }
    return 1;
}

void Sleep(uint32_t ms)
{
    usleep(ms * 1000u);
}

void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security,
                  uint32_t creation, uint32_t flags, void *templateFile)
{
    char path[256] = "/tmp/";
    unsigned i = 5;
    for (; *name; name++)
    {
        if (*name == '\\')
            i = 5;
        else if (i < sizeof path - 1)
            path[i++] = (char)*name;
    }
    path[i] = 0;
    /* The open does not wait for the other end; reads and writes do. */
    int fd = open(path, (access == 0x40000000u ? O_WRONLY : O_RDONLY) | O_NONBLOCK);
    if (fd < 0)
        return (void *)-1;
    fcntl(fd, F_SETFL, 0);
    return (void *)(intptr_t)fd;
}

int ReadFile(void *file, void *buffer, uint32_t length, uint32_t *done, void *overlapped)
{
    ssize_t n = read((int)(intptr_t)file, buffer, length);
    *done = n > 0 ? (uint32_t)n : 0;
    return n > 0;
}

int WriteFile(void *file, const void *buffer, uint32_t length, uint32_t *done, void *overlapped)
{
    ssize_t n = write((int)(intptr_t)file, buffer, length);
    *done = n > 0 ? (uint32_t)n : 0;
    return n >= 0;
}

int CloseHandle(void *file)
{
    return close((int)(intptr_t)file) == 0;
}
