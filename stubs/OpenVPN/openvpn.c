/* Stand-in for the OpenVPN program (TorneriaOpenVPN.exe) that the OpenVPN wrapper starts; the real
 * one and its servers cannot be had here. Built natively by 007's build, so the wrapper finds its
 * process by name. It reads the management password from stdin, listens on the management port,
 * takes the 'Auth' username/password the wrapper sends and checks them against the backend
 * stand-in's accounts (files named by OPENVPN_STANDIN_ACCOUNTS, else the backend's live table
 * $TMPDIR/BackendStandIn/accounts.tsv and its seed file), printing the lines OpenVPN prints:
 * "Initialization Sequence Completed" or "AUTH: Received control message: AUTH_FAILED".
 * "signal SIGTERM" ends it. No tunnel is made. */
#include <arpa/inet.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <unistd.h>

#ifndef SEED_ACCOUNTS
#define SEED_ACCOUNTS "accounts.tsv"
#endif

static int account_in(const char *file, const char *user, const char *pass)
{
    char line[1024];
    FILE *f = fopen(file, "r");
    int found = 0;
    if (!f)
        return 0;
    while (!found && fgets(line, sizeof line, f)) {
        char *email = strtok(line, "\t\r\n"), *password = strtok(NULL, "\t\r\n"), *vpn_user = strtok(NULL, "\t\r\n");
        if (!email || email[0] == '#' || !password)
            continue;
        found = (strcasecmp(email, user) == 0 || (vpn_user && strcmp(vpn_user, user) == 0)) && strcmp(password, pass) == 0;
    }
    fclose(f);
    return found;
}

static int account_ok(const char *user, const char *pass)
{
    char live[1024];
    const char *tmp = getenv("TMPDIR") ? getenv("TMPDIR") : "/tmp";
    if (getenv("OPENVPN_STANDIN_ACCOUNTS"))
        return account_in(getenv("OPENVPN_STANDIN_ACCOUNTS"), user, pass);
    snprintf(live, sizeof live, "%s/BackendStandIn/accounts.tsv", tmp);
    return account_in(live, user, pass) || account_in(SEED_ACCOUNTS, user, pass);
}

/* Splits a management command into up to 3 words; a word may be quoted with ' or ". As in
 * OpenVPN, a backslash outside single quotes takes the next character as it is. */
static int split(char *s, char *words[3])
{
    int n = 0;
    while (*s && n < 3) {
        char quote = 0, *out;
        while (*s == ' ')
            s++;
        if (!*s)
            break;
        if (*s == '\'' || *s == '"')
            quote = *s++;
        words[n++] = out = s;
        while (*s && (quote ? *s != quote : *s != ' ')) {
            if (*s == '\\' && quote != '\'' && s[1])
                s++;
            *out++ = *s++;
        }
        if (*s)
            s++;
        *out = 0;
    }
    return n;
}

static void reply(int fd, const char *text)
{
    send(fd, text, strlen(text), MSG_NOSIGNAL);
    send(fd, "\r\n", 2, MSG_NOSIGNAL);
}

int main(int argc, char **argv)
{
    char password[256] = "", username[256] = "", line[1024];
    const char *config = NULL;
    int port = 0, connected = 0;
    for (int i = 1; i < argc; i++) {
        if (!strcmp(argv[i], "--config") && i + 1 < argc)
            config = argv[++i];
        else if (!strcmp(argv[i], "--management") && i + 2 < argc) {
            port = atoi(argv[i + 2]);
            i += 2;
        }
    }
    setvbuf(stdout, NULL, _IOLBF, 0);
    signal(SIGPIPE, SIG_IGN);

    FILE *cf = config ? fopen(config, "r") : NULL;
    if (!cf || !port) {
        printf("Options error: In [CMD-LINE]:1: Error opening configuration file: %s\n", config ? config : "");
        return 1;
    }
    fclose(cf);

    fprintf(stderr, "Enter Management Password:\n");
    if (!fgets(password, sizeof password, stdin))
        return 1;
    password[strcspn(password, "\r\n")] = 0;

    int server = socket(AF_INET, SOCK_STREAM, 0), one = 1;
    struct sockaddr_in addr = { .sin_family = AF_INET, .sin_port = htons(port) };
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    setsockopt(server, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
    if (bind(server, (struct sockaddr *)&addr, sizeof addr) || listen(server, 4)) {
        printf("MANAGEMENT: Socket bind failed on local address [AF_INET]127.0.0.1:%d: Address already in use (fatal error)\n", port);
        return 1;
    }
    printf("MANAGEMENT: TCP Socket listening on [AF_INET]127.0.0.1:%d\n", port);

    for (;;) {
        struct sockaddr_in peer;
        socklen_t peer_len = sizeof peer;
        int fd = accept(server, (struct sockaddr *)&peer, &peer_len);
        if (fd < 0)
            continue;
        printf("MANAGEMENT: Client connected from [AF_INET]127.0.0.1:%d\n", ntohs(peer.sin_port));
        reply(fd, "ENTER PASSWORD:");
        FILE *in = fdopen(fd, "r");
        int authorized = 0;
        while (fgets(line, sizeof line, in)) {
            char *words[3] = { 0 };
            line[strcspn(line, "\r\n")] = 0;
            if (!authorized) {
                authorized = !strcmp(line, password);
                reply(fd, authorized ? "SUCCESS: password is correct" : "ERROR: bad password");
                if (!authorized)
                    break;
                reply(fd, ">INFO:OpenVPN Management Interface Version 5 -- type 'help' for more info");
                if (!connected)
                    reply(fd, ">PASSWORD:Need 'Auth' username/password");
                continue;
            }
            int n = split(line, words);
            if (n == 3 && !strcmp(words[0], "username") && !strcmp(words[1], "Auth") && !connected) {
                snprintf(username, sizeof username, "%s", words[2]);
                printf("MANAGEMENT: CMD 'username 'Auth' [...]'\n");
                reply(fd, "SUCCESS: 'Auth' username entered, but not yet verified");
            } else if (n == 3 && !strcmp(words[0], "password") && !strcmp(words[1], "Auth") && !connected && username[0]) {
                printf("MANAGEMENT: CMD 'password [...]'\n");
                reply(fd, "SUCCESS: 'Auth' password entered, but not yet verified");
                connected = account_ok(username, words[2]);
                printf(connected ? "Initialization Sequence Completed\n" : "AUTH: Received control message: AUTH_FAILED\n");
                username[0] = 0;
            } else if (n == 2 && !strcmp(words[0], "signal") && !strcmp(words[1], "SIGUSR1")) {
                reply(fd, "SUCCESS: signal SIGUSR1 thrown");
                printf("SIGUSR1[hard,] received, process restarting\n");
                connected = 0;
            } else if (n == 2 && !strcmp(words[0], "signal") && !strcmp(words[1], "SIGTERM")) {
                reply(fd, "SUCCESS: signal SIGTERM thrown");
                printf("SIGTERM[hard,] received, process exiting\n");
                return 0;
            } else {
                reply(fd, "ERROR: unknown command or no pending request");
            }
        }
        fclose(in);
        printf("MANAGEMENT: Client disconnected\n");
    }
}
