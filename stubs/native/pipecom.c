/* Stand-in for the Windows named-pipe library pipecomdll2.dll / pipecomdll3.dll (not available
 * on Linux). A pipe name N is the abstract Unix-domain stream socket "\0N". One server and one
 * client per process. Built by the build as pipecomdll2.dll and pipecomdll3.dll. */
#include <errno.h>
#include <stddef.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

static int listenfd = -1, serverfd = -1, clientfd = -1;

static socklen_t address(const char *name, struct sockaddr_un *a)
{
    size_t n = strlen(name);
    if (n > sizeof(a->sun_path) - 1) n = sizeof(a->sun_path) - 1;
    memset(a, 0, sizeof(*a));
    a->sun_family = AF_UNIX;
    memcpy(a->sun_path + 1, name, n);
    return (socklen_t)(offsetof(struct sockaddr_un, sun_path) + 1 + n);
}

static int ready(int fd)
{
    int n = 0;
    if (fd < 0 || ioctl(fd, FIONREAD, &n) < 0) return 0;
    return n;
}

static int readall(int fd, unsigned int minlen, unsigned int maxlen, char *data)
{
    unsigned int got = 0;
    while (got < minlen || (got == 0 && maxlen > 0)) {
        ssize_t r = recv(fd, data + got, maxlen - got, 0);
        if (r < 0 && errno == EINTR) continue;
        if (r <= 0) break;
        got += (unsigned int)r;
    }
    return (int)got;
}

static int writeall(int fd, unsigned int len, const char *data)
{
    unsigned int sent = 0;
    if (fd < 0) return -1;
    while (sent < len) {
        ssize_t r = send(fd, data + sent, len - sent, MSG_NOSIGNAL);
        if (r < 0 && errno == EINTR) continue;
        if (r <= 0) return -1;
        sent += (unsigned int)r;
    }
    return (int)len;
}

int openpipeserver(const char *name)
{
    struct sockaddr_un a;
    socklen_t n = address(name, &a);
    listenfd = socket(AF_UNIX, SOCK_STREAM | SOCK_NONBLOCK, 0);
    if (listenfd < 0) return -1;
    if (bind(listenfd, (struct sockaddr *)&a, n) < 0 || listen(listenfd, 4) < 0) {
        close(listenfd);
        listenfd = -1;
        return -1;
    }
    return 0;
}

int closepipeserver(void)
{
    if (listenfd >= 0) close(listenfd);
    if (serverfd >= 0) close(serverfd);
    serverfd = listenfd = -1;
    return 0;
}

int leninpipeserver(void)
{
    char c;
    int n;
    if (serverfd < 0 && listenfd >= 0) serverfd = accept(listenfd, NULL, NULL);
    if (serverfd < 0) return 0;
    n = ready(serverfd);
    if (n == 0 && recv(serverfd, &c, 1, MSG_PEEK | MSG_DONTWAIT) == 0) {
        close(serverfd);
        serverfd = -1;
    }
    return n;
}

int readpipeserver(unsigned int minlen, unsigned int maxlen, char *data)
{
    while (serverfd < 0 && listenfd >= 0) {
        leninpipeserver();
        if (serverfd < 0) usleep(1000);
    }
    return readall(serverfd, minlen, maxlen, data);
}

int writepipeserver(unsigned int len, const char *data)
{
    return writeall(serverfd, len, data);
}

int openpipeclient(const char *name)
{
    struct sockaddr_un a;
    socklen_t n = address(name, &a);
    clientfd = socket(AF_UNIX, SOCK_STREAM, 0);
    if (clientfd < 0) return -1;
    if (connect(clientfd, (struct sockaddr *)&a, n) < 0) {
        close(clientfd);
        clientfd = -1;
        return -1;
    }
    return 0;
}

int closepipeclient(void)
{
    if (clientfd >= 0) close(clientfd);
    clientfd = -1;
    return 0;
}

int leninpipeclient(void)
{
    return ready(clientfd);
}

int readpipeclient(unsigned int minlen, unsigned int maxlen, char *data)
{
    return readall(clientfd, minlen, maxlen, data);
}

int writepipeclient(unsigned int len, const char *data)
{
    return writeall(clientfd, len, data);
}
