/* Stand-in for the writing-style learning engine (WSLearningLib.dll). Log lines go to
   Debug/WSLearning.log under the working folder. InitEngine starts the engine with the
   product's activation code; this stand-in holds no engine and accepts no activation code, so it
   always refuses. The other calls do the plain work their names and arguments describe. */
#define _GNU_SOURCE
#include "common.h"
#include <netdb.h>
#include <sys/socket.h>
#include <unistd.h>

static char s_target[1024];
static char s_proxy[256];
static int s_proxyPort;

int Log(const char *text)
{
    FILE *f = fopen("Debug/WSLearning.log", "a");
    char stamp[32];
    if (f == NULL) return 0;
    time_stamp(stamp, sizeof stamp);
    fprintf(f, "%s\t%s\n", stamp, text ? text : "");
    fclose(f);
    return 1;
}

int InitEngine(const char *ac, const char *productName, const char *productVersion, const char *homeDir, int logLevel)
{
    char line[2048];
    snprintf(line, sizeof line, "InitEngine: %s %s, home %s, log level %d: the activation code is not accepted",
             productName ? productName : "", productVersion ? productVersion : "", homeDir ? homeDir : "", logLevel);
    (void)ac;
    Log(line);
    return 0;
}

int UninitEngine(void)
{
    return 1;
}

/* The mailbox whose mail is learnt next. */
int SetTarget(const char *target, int len)
{
    (void)len;
    if (target == NULL || *target == 0) return 0;
    snprintf(s_target, sizeof s_target, "%s", target);
    return 1;
}

/* Whether the bytes are a mail it can read: an RFC 822 header block with a From or Subject
   field, ended by an empty line. */
int Learning(const unsigned char *mime, int len)
{
    int i, start = 0, fields = 0;
    if (mime == NULL || len <= 0) return 0;
    for (i = 0; i < len; i++) {
        if (mime[i] != '\n') continue;
        if (i == start || (i == start + 1 && mime[start] == '\r')) return fields > 0;
        if ((i - start > 5 && strncasecmp((const char *)mime + start, "From:", 5) == 0) ||
            (i - start > 8 && strncasecmp((const char *)mime + start, "Subject:", 8) == 0))
            fields++;
        start = i + 1;
    }
    return 0;
}

int SetProxy(const char *server, int port, const char *user, const char *password, int socks5)
{
    (void)user; (void)password; (void)socks5;
    if (server == NULL || *server == 0 || port <= 0 || port > 65535) return 0;
    snprintf(s_proxy, sizeof s_proxy, "%s", server);
    s_proxyPort = port;
    return 1;
}

/* Whether the proxy set answers; without a proxy there is no way out of this machine here. */
int CheckNetwork(void)
{
    struct addrinfo hints, *res, *p;
    char port[16];
    int ok = 0;
    if (s_proxy[0] == 0) return 0;
    memset(&hints, 0, sizeof hints);
    hints.ai_socktype = SOCK_STREAM;
    snprintf(port, sizeof port, "%d", s_proxyPort);
    if (getaddrinfo(s_proxy, port, &hints, &res) != 0) return 0;
    for (p = res; p != NULL && !ok; p = p->ai_next) {
        int fd = socket(p->ai_family, p->ai_socktype, p->ai_protocol);
        if (fd < 0) continue;
        ok = connect(fd, p->ai_addr, p->ai_addrlen) == 0;
        close(fd);
    }
    freeaddrinfo(res);
    return ok;
}
