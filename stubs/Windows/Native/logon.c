/*
 * Stand-in for the Windows logon calls of advapi32.dll (LogonUserW) and kernel32.dll (CloseHandle).
 * Windows.csproj builds it as libadvapi32.dll.so and copies it to libkernel32.dll.so, the names .NET probes
 * on Linux for DllImport("advapi32.dll") and DllImport("kernel32.dll").
 *
 * Accounts live in users.txt in the state folder (WINDOWS_HOST_STATE, else the WindowsHost folder
 * beside this library), one per line:  DOMAIN\user<TAB>password<TAB>Group1,Group2
 * A domain of "." or the machine name means a local account. Domains and user names compare
 * case-insensitively, passwords exactly. A token is 0x10000 + the account's line number (from 1).
 * Failures set errno, which .NET hands to Marshal.GetLastWin32Error() when SetLastError = true.
 * LogonUserW is also exported as LogonUser: off Windows .NET looks for the plain name of a
 * CharSet.Unicode import and does not try the W suffix.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
#define TOKEN_BASE 0x10000
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_LOGON_FAILURE 1326

/* UTF-16 (Windows wide string) to a malloc'd UTF-8 string; NULL stays NULL. */
static char *to_utf8(const uint16_t *s)
{
    if (s == NULL)
        return NULL;
    size_t n = 0;
    while (s[n] != 0)
        n++;
    char *out = malloc(n * 3 + 1), *p = out;
    if (out == NULL)
        return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) {
            *p++ = (char)c;
        } else if (c < 0x800) {
            *p++ = (char)(0xC0 | (c >> 6));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *p++ = (char)(0xE0 | (c >> 12));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else {
            *p++ = (char)(0xF0 | (c >> 18));
            *p++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return out;
}

/* "." and the machine name (as .NET's Environment.MachineName gives it) both stand for "local". */
static const char *domain_key(const char *domain)
{
    static char host[256];
    if (domain == NULL || strcmp(domain, ".") == 0)
        return ".";
    if (gethostname(host, sizeof host - 1) == 0) {
        host[sizeof host - 1] = 0;
        host[strcspn(host, ".")] = 0;
        if (strcasecmp(domain, host) == 0)
            return ".";
    }
    return domain;
}

static FILE *open_users_file(void)
{
    char path[PATH_MAX];
    const char *state = getenv("WINDOWS_HOST_STATE");
    if (state != NULL && state[0] != 0) {
        snprintf(path, sizeof path, "%s/users.txt", state);
    } else {
        Dl_info info;
        if (dladdr((void *)open_users_file, &info) == 0 || info.dli_fname == NULL)
            return NULL;
        snprintf(path, sizeof path, "%s", info.dli_fname);
        char *slash = strrchr(path, '/');
        size_t dir = slash == NULL ? 0 : (size_t)(slash - path + 1);
        snprintf(path + dir, sizeof path - dir, "WindowsHost/users.txt");
    }
    return fopen(path, "r");
}

/* Line number (from 1) of the account whose domain, user and password match, else 0. */
static long find_account(const char *domain, const char *user, const char *password)
{
    FILE *f = open_users_file();
    if (f == NULL)
        return 0;
    char line[4096];
    long number = 0, found = 0;
    const char *want = domain_key(domain);
    while (found == 0 && fgets(line, sizeof line, f) != NULL) {
        number++;
        line[strcspn(line, "\r\n")] = 0;
        char *tab = strchr(line, '\t'), *slash = strchr(line, '\\');
        if (tab == NULL || slash == NULL || slash > tab)
            continue;
        *slash = 0;
        *tab = 0;
        char *pass = tab + 1;
        char *groups = strchr(pass, '\t');
        if (groups != NULL)
            *groups = 0;
        if (strcasecmp(domain_key(line), want) == 0 && strcasecmp(slash + 1, user) == 0
            && strcmp(pass, password) == 0)
            found = number;
    }
    fclose(f);
    return found;
}

EXPORT int LogonUserW(const uint16_t *user, const uint16_t *domain, const uint16_t *password,
                      int32_t logonType, int32_t logonProvider, intptr_t *token)
{
    if (token == NULL || user == NULL || logonProvider != 0 || logonType < 2 || logonType > 9
        || logonType == 6) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    static const uint16_t empty[1] = { 0 };
    *token = 0;
    char *u = to_utf8(user), *d = to_utf8(domain), *p = to_utf8(password == NULL ? empty : password);
    long line = (u != NULL && p != NULL) ? find_account(d, u, p) : 0;
    free(u);
    free(d);
    free(p);
    if (line == 0) {
        errno = ERROR_LOGON_FAILURE;
        return 0;
    }
    *token = TOKEN_BASE + line;
    return 1;
}

EXPORT int LogonUser(const uint16_t *, const uint16_t *, const uint16_t *, int32_t, int32_t, intptr_t *)
    __attribute__((alias("LogonUserW")));

EXPORT int CloseHandle(intptr_t handle)
{
    if (handle <= TOKEN_BASE) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    return 1;
}
