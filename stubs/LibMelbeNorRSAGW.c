/* Stand-in for the gateway library: one message to the Interface for each line of standard input,
   "TC [STATUS [VALUE [TEXT]]]", and each message from it printed in that form. */
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define GW "/tmp/MelbeNorRSA_GW"
#define UI "/tmp/MelbeNorRSA_UI"

struct message
{
    char start, type, code, status;
    uint32_t value;
    char text[16];
};

static volatile int stopping, closed;

static void sendLine(int fd, char *line)
{
    struct message m = { '{' };
    int status = 0, n = 0;
    line[strcspn(line, "\n")] = 0;
    if (strlen(line) < 2)
        return;
    m.type = line[0];
    m.code = line[1];
    sscanf(line + 2, "%d %u %n", &status, &m.value, &n);
    m.status = (char)status;
    if (n)
        strncpy(m.text, line + 2 + n, sizeof m.text);
    write(fd, &m, sizeof m);
}

void connect_ssl(void)
{
    char line[256];
    struct message m;
    struct pollfd p[2] = { { 0, POLLIN }, { -1, POLLIN } };
    mkfifo(GW, 0666);
    mkfifo(UI, 0666);
    /* O_RDWR: neither open waits for the Interface. */
    int gw = open(GW, O_RDWR);
    p[1].fd = open(UI, O_RDWR);
    setvbuf(stdin, 0, _IONBF, 0);
    while (!stopping)
    {
        if (poll(p, 2, 100) <= 0)
            continue;
        if (p[0].revents)
        {
            if (fgets(line, sizeof line, stdin))
                sendLine(gw, line);
            else
                p[0].fd = -1;
        }
        if ((p[1].revents & POLLIN) && read(p[1].fd, &m, sizeof m) == sizeof m)
        {
            printf("%c%c %d %u %.16s\n", m.type, m.code, m.status, m.value, m.text);
            fflush(stdout);
        }
    }
    strcpy(line, "gD");
    sendLine(gw, line);
    close(gw);
    close(p[1].fd);
    unlink(GW);
    unlink(UI);
    closed = 1;
}

void disconnect_ssl(void)
{
    stopping = 1;
}

int isClosed(void)
{
    return closed;
}
