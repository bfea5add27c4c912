/*
 * Windows API stand-in: the Windows functions that the core's job paths import (kernel32, wtsapi32,
 * advapi32, userenv, rasapi32, iphlpapi, wintrust), for Linux under Mono, which maps each DLL to this
 * library with a dllmap (BelvoVik.Tac.ClientServices.Core.dll.config).
 * - A user token is the current uid, as Mono's WindowsIdentity reads it; the console session is 1,
 *   locked while the file "console-locked" exists in the state folder.
 * - CreateProcessAsUserW runs the program with backslashes turned into slashes.
 * - RAS: RasDialW refuses (623) an entry that the phonebook file lacks; connections live in the
 *   state file "ras-connections" (one line: handle, entry, phonebook).
 * - GetIpForwardTable reads /proc/net/route and the stand-in table "routes" that CreateIpForwardEntry writes.
 * - WinVerifyTrust runs `osslsigncode verify` against the stand-in trusted root.
 * The state folder is $TAC_STUB_STATE, else win32stub-state beside this library; the trusted root is
 * $TAC_STUB_TRUSTED_ROOT, else trusted-root.pem beside this library.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <libgen.h>
#include <net/if.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef int BOOL;
typedef void *HANDLE;
extern char **environ;

/* ---- helpers ---- */

static void from_wide(const WCHAR *w, char *out, size_t size)
{
    size_t i = 0;
    for (; w && w[i] && i + 1 < size; i++)
        out[i] = w[i] < 128 ? (char)w[i] : '?';
    out[i] = 0;
}

static void to_wide(const char *s, WCHAR *out, size_t count)
{
    size_t i = 0;
    for (; s[i] && i + 1 < count; i++)
        out[i] = (unsigned char)s[i];
    out[i] = 0;
}

static void slashes(char *s)
{
    for (; *s; s++)
        if (*s == '\\')
            *s = '/';
}

static void beside_library(const char *name, char *out, size_t size)
{
    Dl_info info;
    char path[4096] = ".";
    if (dladdr((void *)beside_library, &info) && info.dli_fname)
        snprintf(path, sizeof path, "%s", info.dli_fname);
    snprintf(out, size, "%s/%s", dirname(path), name);
}

static void state_file(const char *name, char *out, size_t size)
{
    char dir[3072];
    const char *env = getenv("TAC_STUB_STATE");
    if (env && *env)
        snprintf(dir, sizeof dir, "%s", env);
    else
        beside_library("win32stub-state", dir, sizeof dir);
    mkdir(dir, 0755);
    snprintf(out, size, "%s/%s", dir, name);
}

/* ---- kernel32 ---- */

DWORD WTSGetActiveConsoleSessionId(void) { return 1; }

BOOL CloseHandle(HANDLE h) { (void)h; return 1; }

#define MAX_CHILDREN 64
static struct { pid_t pid; int exited; DWORD code; } children[MAX_CHILDREN];

static int child_slot(pid_t pid)
{
    for (int i = 0; i < MAX_CHILDREN; i++)
        if (children[i].pid == pid)
            return i;
    return -1;
}

DWORD WaitForSingleObject(HANDLE h, DWORD ms)
{
    int slot = child_slot((pid_t)(intptr_t)h);
    if (slot < 0)
        return 0xFFFFFFFF;
    for (DWORD waited = 0; !children[slot].exited; waited += 10) {
        int status;
        pid_t r = waitpid(children[slot].pid, &status, WNOHANG);
        if (r == children[slot].pid) {
            children[slot].exited = 1;
            children[slot].code = WIFEXITED(status) ? (DWORD)WEXITSTATUS(status) : 1;
            break;
        }
        if (r < 0 || waited >= ms)
            return r < 0 ? 0xFFFFFFFF : 0x102; /* WAIT_FAILED, WAIT_TIMEOUT */
        usleep(10000);
    }
    return 0; /* WAIT_OBJECT_0 */
}

BOOL GetExitCodeProcess(HANDLE h, DWORD *code)
{
    int slot = child_slot((pid_t)(intptr_t)h);
    if (slot < 0)
        return 0;
    *code = children[slot].exited ? children[slot].code : 259; /* STILL_ACTIVE */
    return 1;
}

/* ---- wtsapi32 ---- */

BOOL WTSQueryUserToken(DWORD session, HANDLE *token)
{
    (void)session;
    *token = (HANDLE)(intptr_t)getuid();
    return 1;
}

int WTSQuerySessionInformation(HANDLE server, DWORD session, int infoClass, void **buffer, DWORD *bytes)
{
    (void)server;
    if (infoClass != 25) { /* WTSSessionInfoEx */
        errno = EINVAL;
        return 0;
    }
    char locked[4096];
    state_file("console-locked", locked, sizeof locked);
    DWORD *info = calloc(1, 256);
    info[0] = 1;                                   /* Level */
    info[2] = session;                             /* SessionId */
    info[3] = 0;                                   /* SessionState: WTSActive */
    info[4] = access(locked, F_OK) == 0 ? 0 : 1;   /* SessionFlags: WTS_SESSIONSTATE_LOCK / UNLOCK */
    *buffer = info;
    *bytes = 256;
    return 1;
}

void WTSFreeMemory(void *p) { free(p); }

/* ---- advapi32 ---- */

BOOL RevertToSelf(void) { return 1; }

BOOL DuplicateTokenEx(HANDLE existing, DWORD access, void *attributes, int level, int type, HANDLE *token)
{
    (void)access; (void)attributes; (void)level; (void)type;
    *token = existing;
    return 1;
}

typedef struct {
    HANDLE hProcess, hThread;
    DWORD dwProcessId, dwThreadId;
} PROCESS_INFORMATION;

static char **split_command_line(const char *line)
{
    char **argv = calloc(strlen(line) + 2, sizeof(char *));
    int argc = 0;
    const char *p = line;
    while (*p) {
        while (*p == ' ' || *p == '\t')
            p++;
        if (!*p)
            break;
        char *arg = calloc(strlen(p) + 1, 1), *out = arg;
        int quoted = 0;
        for (; *p && (quoted || (*p != ' ' && *p != '\t')); p++) {
            if (*p == '"')
                quoted = !quoted;
            else
                *out++ = *p;
        }
        argv[argc++] = arg;
    }
    return argv;
}

BOOL CreateProcessAsUserW(HANDLE token, const WCHAR *application, const WCHAR *commandLine, void *processAttributes,
                          void *threadAttributes, BOOL inherit, DWORD flags, void *environment,
                          const WCHAR *directory, void *startupInfo, PROCESS_INFORMATION *info)
{
    (void)token; (void)processAttributes; (void)threadAttributes; (void)inherit; (void)startupInfo;
    char program[4096], line[32768], cwd[4096] = "";
    from_wide(application, program, sizeof program);
    from_wide(commandLine, line, sizeof line);
    from_wide(directory, cwd, sizeof cwd);
    slashes(program);
    slashes(cwd);
    char **argv = split_command_line(line);
    argv[0] = program;

    char **envp = environ;
    if (environment && (flags & 0x400)) { /* CREATE_UNICODE_ENVIRONMENT */
        int count = 0;
        for (const WCHAR *w = environment; *w; w++, count++)
            while (*w) w++;
        envp = calloc(count + 1, sizeof(char *));
        int i = 0;
        for (const WCHAR *w = environment; *w; i++) {
            size_t n = 0;
            while (w[n]) n++;
            envp[i] = malloc(n + 1);
            from_wide(w, envp[i], n + 1);
            w += n + 1;
        }
    }

    int slot = child_slot(0);
    if (slot < 0) {
        errno = EAGAIN;
        return 0;
    }
    pid_t pid = fork();
    if (pid < 0)
        return 0;
    if (pid == 0) {
        if (*cwd && chdir(cwd) != 0) { /* keep the current directory */ }
        execve(program, argv, envp);
        _exit(127);
    }
    children[slot].pid = pid;
    children[slot].exited = 0;
    info->hProcess = info->hThread = (HANDLE)(intptr_t)pid;
    info->dwProcessId = info->dwThreadId = (DWORD)pid;
    return 1;
}

/* ---- userenv ---- */

typedef struct {
    DWORD dwSize, dwFlags;
    WCHAR *lpUserName, *lpProfilePath, *lpDefaultPath, *lpServerName, *lpPolicyPath;
    HANDLE hProfile;
} PROFILEINFOW;

BOOL LoadUserProfileW(HANDLE token, PROFILEINFOW *profile)
{
    /* The user's registry hive has no counterpart here: the handle stands for the loaded profile. */
    profile->hProfile = (HANDLE)(intptr_t)((intptr_t)token + 1);
    return 1;
}

BOOL UnloadUserProfile(HANDLE token, HANDLE profile) { (void)token; (void)profile; return 1; }

BOOL CreateEnvironmentBlock(void **block, HANDLE token, BOOL inherit)
{
    (void)token; (void)inherit;
    size_t total = 1;
    for (char **e = environ; *e; e++)
        total += strlen(*e) + 1;
    WCHAR *w = calloc(total + 1, sizeof(WCHAR)), *p = w;
    for (char **e = environ; *e; e++) {
        size_t n = strlen(*e);
        to_wide(*e, p, n + 1);
        p += n + 1;
    }
    *block = w;
    return 1;
}

BOOL DestroyEnvironmentBlock(void *block) { free(block); return 1; }

/* ---- rasapi32 ---- */

#define ERROR_INVALID_HANDLE 6
#define ERROR_BUFFER_TOO_SMALL 603
#define ERROR_CANNOT_OPEN_PHONEBOOK 621
#define ERROR_CANNOT_FIND_PHONEBOOK_ENTRY 623
#define ERROR_INVALID_SIZE 632

typedef struct {
    DWORD dwSize;
    WCHAR szEntryName[257], szPhoneNumber[129], szCallbackNumber[129], szUserName[257], szPassword[257], szDomain[16];
    DWORD dwSubEntry;
    uintptr_t dwCallbackId;
    DWORD dwIfIndex;
} RASDIALPARAMSW;

typedef struct {
    DWORD dwSize;
    HANDLE hrasconn;
    WCHAR szEntryName[257], szDeviceType[17], szDeviceName[129], szPhonebook[260];
    DWORD dwSubEntry;
    unsigned char guidEntry[16];
} RASCONNW;

typedef struct {
    DWORD dwSize;
    int rasconnstate;
    DWORD dwError;
    WCHAR szDeviceType[17], szDeviceName[129];
} RASCONNSTATUSW;

#define MAX_CONNECTIONS 32
typedef struct { long handle; char entry[257]; char phonebook[4096]; } connection;

static int read_connections(connection *list)
{
    char path[4096], line[8192];
    state_file("ras-connections", path, sizeof path);
    FILE *f = fopen(path, "r");
    int n = 0;
    while (f && n < MAX_CONNECTIONS && fgets(line, sizeof line, f)) {
        char *entry = strchr(line, '\t'), *book = entry ? strchr(entry + 1, '\t') : NULL;
        if (!book)
            continue;
        *entry++ = 0;
        *book++ = 0;
        book[strcspn(book, "\n")] = 0;
        list[n].handle = atol(line);
        snprintf(list[n].entry, sizeof list[n].entry, "%s", entry);
        snprintf(list[n].phonebook, sizeof list[n].phonebook, "%s", book);
        n++;
    }
    if (f)
        fclose(f);
    return n;
}

static void write_connections(connection *list, int n)
{
    char path[4096];
    state_file("ras-connections", path, sizeof path);
    FILE *f = fopen(path, "w");
    for (int i = 0; f && i < n; i++)
        fprintf(f, "%ld\t%s\t%s\n", list[i].handle, list[i].entry, list[i].phonebook);
    if (f)
        fclose(f);
}

static int phonebook_has_entry(const char *phonebook, const char *entry)
{
    char line[8192], section[300];
    FILE *f = fopen(phonebook, "r");
    if (!f)
        return -1;
    snprintf(section, sizeof section, "[%s]", entry);
    int found = 0;
    while (!found && fgets(line, sizeof line, f))
        found = strncasecmp(line, section, strlen(section)) == 0;
    fclose(f);
    return found;
}

DWORD RasDialW(void *extensions, const WCHAR *phonebookW, RASDIALPARAMSW *params, DWORD notifierType, void *notifier, HANDLE *handle)
{
    (void)extensions; (void)notifierType; (void)notifier;
    char phonebook[4096], entry[257];
    *handle = NULL;
    if (params->dwSize != sizeof(RASDIALPARAMSW))
        return ERROR_INVALID_SIZE;
    if (phonebookW)
        from_wide(phonebookW, phonebook, sizeof phonebook);
    else
        state_file("rasphone.pbk", phonebook, sizeof phonebook);
    slashes(phonebook);
    from_wide(params->szEntryName, entry, sizeof entry);

    int has = phonebook_has_entry(phonebook, entry);
    if (has < 0)
        return ERROR_CANNOT_OPEN_PHONEBOOK;
    if (!has)
        return ERROR_CANNOT_FIND_PHONEBOOK_ENTRY;

    connection list[MAX_CONNECTIONS + 1];
    int n = read_connections(list);
    long next = 1;
    for (int i = 0; i < n; i++) {
        if (strcasecmp(list[i].entry, entry) == 0) {
            *handle = (HANDLE)list[i].handle;
            return 0;
        }
        if (list[i].handle >= next)
            next = list[i].handle + 1;
    }
    list[n].handle = next;
    snprintf(list[n].entry, sizeof list[n].entry, "%s", entry);
    snprintf(list[n].phonebook, sizeof list[n].phonebook, "%s", phonebook);
    write_connections(list, n + 1);
    *handle = (HANDLE)next;
    return 0;
}

DWORD RasHangUpW(HANDLE handle)
{
    connection list[MAX_CONNECTIONS];
    int n = read_connections(list), kept = 0, found = 0;
    for (int i = 0; i < n; i++) {
        if (list[i].handle == (long)(intptr_t)handle)
            found = 1;
        else
            list[kept++] = list[i];
    }
    if (!found)
        return ERROR_INVALID_HANDLE;
    write_connections(list, kept);
    return 0;
}

DWORD RasEnumConnectionsW(RASCONNW *buffer, DWORD *size, DWORD *count)
{
    if (!buffer || buffer->dwSize != sizeof(RASCONNW))
        return ERROR_INVALID_SIZE;
    connection list[MAX_CONNECTIONS];
    int n = read_connections(list);
    *count = n;
    if (*size < n * sizeof(RASCONNW)) {
        *size = n * sizeof(RASCONNW);
        return ERROR_BUFFER_TOO_SMALL;
    }
    for (int i = 0; i < n; i++) {
        memset(&buffer[i], 0, sizeof(RASCONNW));
        buffer[i].dwSize = sizeof(RASCONNW);
        buffer[i].hrasconn = (HANDLE)list[i].handle;
        to_wide(list[i].entry, buffer[i].szEntryName, 257);
        to_wide("vpn", buffer[i].szDeviceType, 17);
        to_wide("WAN Miniport (SSTP)", buffer[i].szDeviceName, 129);
        to_wide(list[i].phonebook, buffer[i].szPhonebook, 260);
    }
    *size = n * sizeof(RASCONNW);
    return 0;
}

DWORD RasGetConnectStatusW(HANDLE handle, RASCONNSTATUSW *status)
{
    connection list[MAX_CONNECTIONS];
    int n = read_connections(list);
    for (int i = 0; i < n; i++) {
        if (list[i].handle == (long)(intptr_t)handle) {
            status->rasconnstate = 0x2000; /* RASCS_Connected */
            status->dwError = 0;
            to_wide("vpn", status->szDeviceType, 17);
            to_wide("WAN Miniport (SSTP)", status->szDeviceName, 129);
            return 0;
        }
    }
    return ERROR_INVALID_HANDLE;
}

/* ---- iphlpapi ---- */

typedef struct {
    DWORD dest, mask, policy, nextHop, ifIndex, type, proto, age, nextHopAS, metric1, metric2, metric3, metric4, metric5;
} MIB_IPFORWARDROW;

#define MAX_ROUTES 1024

static int read_routes(MIB_IPFORWARDROW *rows)
{
    char line[512], path[4096], name[64];
    int n = 0;
    FILE *f = fopen("/proc/net/route", "r");
    if (f && fgets(line, sizeof line, f)) {
        unsigned dest, gateway, flags, refs, use, metric, mask;
        while (n < MAX_ROUTES && fgets(line, sizeof line, f) &&
               sscanf(line, "%63s %x %x %x %u %u %u %x", name, &dest, &gateway, &flags, &refs, &use, &metric, &mask) == 8) {
            memset(&rows[n], 0, sizeof rows[n]);
            rows[n].dest = dest; rows[n].mask = mask; rows[n].nextHop = gateway;
            rows[n].ifIndex = if_nametoindex(name);
            rows[n].type = gateway ? 4 : 3; rows[n].proto = 2; rows[n].metric1 = metric;
            n++;
        }
    }
    if (f)
        fclose(f);
    state_file("routes", path, sizeof path);
    f = fopen(path, "r");
    while (f && n < MAX_ROUTES && fread(&rows[n], sizeof rows[n], 1, f) == 1)
        n++;
    if (f)
        fclose(f);
    return n;
}

DWORD GetIpForwardTable(void *table, DWORD *size, BOOL order)
{
    (void)order;
    static MIB_IPFORWARDROW rows[MAX_ROUTES];
    int n = read_routes(rows);
    DWORD needed = sizeof(DWORD) + n * sizeof(MIB_IPFORWARDROW);
    if (!table || *size < needed) {
        *size = needed;
        return 122; /* ERROR_INSUFFICIENT_BUFFER */
    }
    *(DWORD *)table = n;
    memcpy((char *)table + sizeof(DWORD), rows, n * sizeof(MIB_IPFORWARDROW));
    return 0;
}

DWORD CreateIpForwardEntry(MIB_IPFORWARDROW *row)
{
    char path[4096], name[IF_NAMESIZE];
    if (!if_indextoname(row->ifIndex, name))
        return 87; /* ERROR_INVALID_PARAMETER: no such interface */
    state_file("routes", path, sizeof path);
    FILE *f = fopen(path, "a");
    if (!f)
        return 5;
    fwrite(row, sizeof *row, 1, f);
    fclose(f);
    return 0;
}

/* ---- wintrust ---- */

typedef struct {
    DWORD cbStruct;
    const WCHAR *pcwszFilePath;
    HANDLE hFile;
    void *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct {
    DWORD cbStruct;
    void *pPolicyCallbackData, *pSIPClientData;
    DWORD dwUIChoice, fdwRevocationChecks, dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
    DWORD dwStateAction;
    HANDLE hWVTStateData;
    WCHAR *pwszURLReference;
    DWORD dwProvFlags, dwUIContext;
} WINTRUST_DATA;

DWORD WinVerifyTrust(HANDLE hwnd, void *action, WINTRUST_DATA *data)
{
    (void)hwnd; (void)action;
    if (data->dwStateAction == 2) /* WTD_STATEACTION_CLOSE */
        return 0;
    if (data->dwUnionChoice != 1 || !data->pFile)
        return 0x800B0003; /* TRUST_E_SUBJECT_FORM_UNKNOWN */

    char file[4096], root[4096], output[16384] = "";
    from_wide(data->pFile->pcwszFilePath, file, sizeof file);
    slashes(file);
    const char *env = getenv("TAC_STUB_TRUSTED_ROOT");
    if (env && *env)
        snprintf(root, sizeof root, "%s", env);
    else
        beside_library("trusted-root.pem", root, sizeof root);

    int pipefd[2];
    if (pipe(pipefd) != 0)
        return 0x800B0001;
    pid_t pid = fork();
    if (pid == 0) {
        dup2(pipefd[1], 1);
        dup2(pipefd[1], 2);
        close(pipefd[0]);
        execlp("osslsigncode", "osslsigncode", "verify", "-in", file, "-CAfile", root, (char *)NULL);
        _exit(127);
    }
    close(pipefd[1]);
    size_t used = 0;
    ssize_t r;
    while ((r = read(pipefd[0], output + used, sizeof output - 1 - used)) > 0)
        used += r;
    close(pipefd[0]);
    int status = 0;
    waitpid(pid, &status, 0);

    if (WIFEXITED(status) && WEXITSTATUS(status) == 0)
        return 0;                                   /* Success */
    if (strstr(output, "No signature found") || strstr(output, "Unrecognized file type"))
        return 0x800B0100;                          /* TRUST_E_NOSIGNATURE */
    if (strstr(output, "MISMATCH"))
        return 0x80096010;                          /* TRUST_E_BAD_DIGEST */
    return 0x800B010A;                              /* CERT_E_CHAINING */
}
