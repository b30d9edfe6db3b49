/* Stand-in for the Win32 calls that the two programs import from advapi32.dll, kernel32.dll,
 * userenv.dll, wtsapi32.dll and Winspool.drv, done with this machine's processes and accounts.
 * Built by the System.Management stand-in's project as libwin32.so and linked under each DLL's
 * name (libadvapi32.so, ...) for Mono to find on LD_LIBRARY_PATH; kernel32's calls are found
 * only when it is also loaded with LD_PRELOAD, since Mono maps kernel32.dll into itself.
 * Accounts as in every stand-in: root is SYSTEM in session 0, any other account is MACHINE\name
 * in the session numbered by its uid. A process handle and its tokens stand for the process's
 * owner. SetDefaultPrinter works on the stand-in spooler's files (Spooler.cs). */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <grp.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>
#include <dirent.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef struct { pid_t pid; uid_t uid; gid_t gid; int child; } HANDLE_DATA;
typedef struct { void *hProcess; void *hThread; DWORD dwProcessId; DWORD dwThreadId; } PROCESS_INFORMATION;
typedef struct { DWORD SessionId; const char *pWinStationName; int State; } WTS_SESSION_INFO;

extern char **environ;

static HANDLE_DATA *new_handle(pid_t pid, uid_t uid, gid_t gid, int child)
{
    HANDLE_DATA *h = malloc(sizeof *h);
    h->pid = pid; h->uid = uid; h->gid = gid; h->child = child;
    return h;
}

/* The real uid and gid of a process, from /proc; 0 when it does not exist. */
static int process_owner(pid_t pid, uid_t *uid, gid_t *gid)
{
    char path[64], line[256];
    int found = 0;
    snprintf(path, sizeof path, "/proc/%d/status", (int)pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f)) {
        unsigned id;
        if (sscanf(line, "Uid: %u", &id) == 1) { *uid = id; found |= 1; }
        if (sscanf(line, "Gid: %u", &id) == 1) { *gid = id; found |= 2; }
    }
    fclose(f);
    return found == 3;
}

void *OpenProcess(DWORD access, BOOL inherit, DWORD pid)
{
    uid_t uid; gid_t gid;
    return process_owner(pid, &uid, &gid) ? new_handle(pid, uid, gid, 0) : NULL;
}

BOOL CloseHandle(void *handle)
{
    free(handle);
    return handle != NULL;
}

/* Waits for a process that CreateProcessAsUser started; only INFINITE is supported. */
DWORD WaitForSingleObject(void *handle, DWORD ms)
{
    HANDLE_DATA *h = handle;
    int status;
    pid_t result;
    if (!h || !h->child) return 0xFFFFFFFF;
    while ((result = waitpid(h->pid, &status, 0)) < 0 && errno == EINTR) ;
    /* Where the runtime has reaped it already, polls until it is gone. */
    if (result < 0) while (kill(h->pid, 0) == 0) usleep(100000);
    return 0;
}

BOOL OpenProcessToken(void *process, DWORD access, void **token)
{
    HANDLE_DATA *h = process;
    *token = h ? new_handle(0, h->uid, h->gid, 0) : NULL;
    return h != NULL;
}

BOOL DuplicateTokenEx(void *token, DWORD access, void *attributes, int level, int type, void **newToken)
{
    HANDLE_DATA *h = token;
    *newToken = h ? new_handle(0, h->uid, h->gid, 0) : NULL;
    return h != NULL;
}

/* The block is a NULL-terminated array of NAME=value strings: with inherit, this process's
 * environment, then the account's own HOME, USER, USERNAME and LOGNAME. */
BOOL CreateEnvironmentBlock(char ***block, void *token, BOOL inherit)
{
    HANDLE_DATA *h = token;
    struct passwd *pw = h ? getpwuid(h->uid) : NULL;
    size_t n = 0, count = 0;
    if (!pw) return 0;
    if (inherit) while (environ[count]) count++;
    char **env = calloc(count + 5, sizeof *env);
    for (size_t i = 0; i < count; i++) {
        if (strncmp(environ[i], "HOME=", 5) && strncmp(environ[i], "USER=", 5)
            && strncmp(environ[i], "USERNAME=", 9) && strncmp(environ[i], "LOGNAME=", 8))
            env[n++] = strdup(environ[i]);
    }
    asprintf(&env[n++], "HOME=%s", pw->pw_dir);
    asprintf(&env[n++], "USER=%s", pw->pw_name);
    asprintf(&env[n++], "USERNAME=%s", pw->pw_name);
    asprintf(&env[n++], "LOGNAME=%s", pw->pw_name);
    *block = env;
    return 1;
}

BOOL DestroyEnvironmentBlock(char **block)
{
    for (char **p = block; p && *p; p++) free(*p);
    free(block);
    return block != NULL;
}

/* Splits a command line by the Windows rules: white space separates arguments outside quotes;
 * 2n backslashes before a quote give n and the quote opens or closes, 2n+1 give n and a literal
 * quote; other backslashes are literal. */
static char **split_command_line(const char *line)
{
    size_t max = strlen(line) / 2 + 2, argc = 0;
    char **argv = calloc(max, sizeof *argv);
    while (*line) {
        while (*line == ' ' || *line == '\t') line++;
        if (!*line) break;
        char *arg = malloc(strlen(line) + 1), *out = arg;
        int quoted = 0;
        while (*line && (quoted || (*line != ' ' && *line != '\t'))) {
            size_t slashes = 0;
            while (*line == '\\') { slashes++; line++; }
            if (*line == '"') {
                for (size_t i = 0; i < slashes / 2; i++) *out++ = '\\';
                if (slashes % 2) *out++ = '"'; else quoted = !quoted;
                line++;
            } else {
                for (size_t i = 0; i < slashes; i++) *out++ = '\\';
                if (*line && (quoted || (*line != ' ' && *line != '\t'))) *out++ = *line++;
            }
        }
        *out = 0;
        argv[argc++] = arg;
    }
    return argv;
}

/* Starts the command line as the token's account; the program's path takes slashes for its
 * backslashes. Without inheritHandles the program gets none of this process's files, its
 * standard streams going to /dev/null. Fails, with errno set, when the program cannot be run as
 * that account. */
BOOL CreateProcessAsUser(void *token, const char *application, const char *commandLine, void *processAttributes,
                         void *threadAttributes, BOOL inheritHandles, DWORD flags, char **environment,
                         const char *directory, void *startupInfo, PROCESS_INFORMATION *info)
{
    HANDLE_DATA *h = token;
    char **argv = split_command_line(commandLine ? commandLine : application);
    int fds[2], error = 0;
    if (!h || !argv[0] || pipe2(fds, O_CLOEXEC) < 0) return 0;
    for (char *c = argv[0]; *c; c++) if (*c == '\\') *c = '/';
    pid_t pid = fork();
    if (pid == 0) {
        if (!inheritHandles) {
            int devnull = open("/dev/null", O_RDWR);
            dup2(devnull, 0); dup2(devnull, 1); dup2(devnull, 2);
            for (int fd = 3; fd < 1024; fd++) if (fd != fds[1]) close(fd);
        }
        setgroups(0, NULL);
        if (setgid(h->gid) == 0 && setuid(h->uid) == 0 && (!directory || chdir(directory) == 0))
            execve(argv[0], argv, environment ? environment : environ);
        error = errno;
        write(fds[1], &error, sizeof error);
        _exit(127);
    }
    close(fds[1]);
    if (pid < 0 || read(fds[0], &error, sizeof error) > 0) {
        if (pid > 0) waitpid(pid, NULL, 0);
        pid = -1;
    }
    close(fds[0]);
    for (char **p = argv; *p; p++) free(*p);
    free(argv);
    if (pid < 0) { errno = error; return 0; }
    info->hProcess = new_handle(pid, h->uid, h->gid, 1);
    info->hThread = NULL;
    info->dwProcessId = pid;
    info->dwThreadId = 0;
    return 1;
}

void *WTSOpenServer(const char *serverName)
{
    return new_handle(0, 0, 0, 0);
}

void WTSCloseServer(void *server)
{
    free(server);
}

static int compare_uid(const void *a, const void *b)
{
    DWORD x = ((const WTS_SESSION_INFO *)a)->SessionId, y = ((const WTS_SESSION_INFO *)b)->SessionId;
    return (x > y) - (x < y);
}

/* One session for each account other than root that has a process, numbered by its uid. */
BOOL WTSEnumerateSessions(void *server, DWORD reserved, DWORD version, WTS_SESSION_INFO **sessions, DWORD *count)
{
    DIR *proc = opendir("/proc");
    struct dirent *entry;
    size_t n = 0, max = 16;
    if (!proc) return 0;
    WTS_SESSION_INFO *list = malloc(max * sizeof *list);
    while ((entry = readdir(proc))) {
        uid_t uid; gid_t gid;
        pid_t pid = atoi(entry->d_name);
        size_t i = 0;
        if (pid <= 0 || !process_owner(pid, &uid, &gid) || uid == 0) continue;
        while (i < n && list[i].SessionId != uid) i++;
        if (i < n) continue;
        if (n == max) list = realloc(list, (max *= 2) * sizeof *list);
        list[n].SessionId = uid;
        list[n].pWinStationName = "Console";
        list[n++].State = 0;
    }
    closedir(proc);
    qsort(list, n, sizeof *list, compare_uid);
    *sessions = list;
    *count = n;
    return 1;
}

/* WTSUserName (5): the account's name; WTSDomainName (7): the machine's name. */
BOOL WTSQuerySessionInformation(void *server, DWORD sessionId, int infoClass, char **buffer, DWORD *bytes)
{
    char host[256] = "";
    struct passwd *pw = getpwuid(sessionId);
    if (infoClass == 5 && pw) {
        *buffer = strdup(pw->pw_name);
    } else if (infoClass == 7 && pw) {
        gethostname(host, sizeof host - 1);
        host[strcspn(host, ".")] = 0;
        *buffer = strdup(host);
    } else {
        return 0;
    }
    *bytes = strlen(*buffer) + 1;
    return 1;
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}

/* Makes an existing queue of the stand-in spooler the default. */
BOOL SetDefaultPrinter(const char *name)
{
    const char *dir = getenv("SPOOLER_DIR");
    char path[4096], line[4096];
    BOOL found = 0;
    if (!dir || !name) return 0;
    snprintf(path, sizeof path, "%s/queues", dir);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    while (!found && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\t\n")] = 0;
        found = strcmp(line, name) == 0;
    }
    fclose(f);
    snprintf(path, sizeof path, "%s/default", dir);
    if (found && (f = fopen(path, "w"))) {
        fprintf(f, "%s\n", name);
        fclose(f);
        return 1;
    }
    return 0;
}
