/*
 * Stand-in for the user profile calls of userenv.dll (LoadUserProfile, UnloadUserProfile,
 * GetUserProfileDirectory). Windows.csproj builds it as libuserenv.dll.so and Userenv.dll.so,
 * the names .NET probes on Linux for DllImport("userenv.dll") and DllImport("Userenv.dll").
 *
 * It takes the tokens of the logon stand-in (logon.c, built in with it): a token names an
 * account of users.txt, whose profile is the folder Users/<user> of the state folder, made on
 * the first load. Failures set errno, which .NET hands to Marshal.GetLastWin32Error().
 */
#include "logon.c"

#include <sys/stat.h>

#define ERROR_INSUFFICIENT_BUFFER 122

/* PROFILEINFO as the caller marshals it: two 32-bit fields, five string pointers, the handle. */
typedef struct {
    int32_t dwSize;
    uint32_t dwFlags;
    void *lpUserName;
    void *lpProfilePath;
    void *lpDefaultPath;
    void *lpServerName;
    void *lpPolicyPath;
    intptr_t hProfile;
} PROFILEINFO;

/* The profile folder of the account a token stands for, into path; 0 when the token names none. */
static int profile_folder(intptr_t token, char *path, size_t size)
{
    long want = (long)(token - TOKEN_BASE), number = 0;
    char line[4096], state[PATH_MAX];
    const char *env = getenv("WINDOWS_HOST_STATE");
    if (want < 1)
        return 0;
    if (env != NULL && env[0] != 0) {
        snprintf(state, sizeof state, "%s", env);
    } else {
        Dl_info info;
        if (dladdr((void *)profile_folder, &info) == 0 || info.dli_fname == NULL)
            return 0;
        snprintf(state, sizeof state, "%s", info.dli_fname);
        char *slash = strrchr(state, '/');
        if (slash == NULL)
            return 0;
        snprintf(slash + 1, sizeof state - (size_t)(slash + 1 - state), "WindowsHost");
    }
    FILE *f = open_users_file();
    if (f == NULL)
        return 0;
    int found = 0;
    while (!found && fgets(line, sizeof line, f) != NULL) {
        if (++number != want)
            continue;
        line[strcspn(line, "\t\r\n")] = 0;
        char *user = strchr(line, '\\');
        if (user != NULL && user[1] != 0) {
            snprintf(path, size, "%s/Users/%s", state, user + 1);
            found = 1;
        }
    }
    fclose(f);
    return found;
}

EXPORT int LoadUserProfile(intptr_t token, PROFILEINFO *info)
{
    char path[PATH_MAX];
    if (info == NULL || info->dwSize != (int32_t)sizeof(PROFILEINFO)) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    if (!profile_folder(token, path, sizeof path)) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    char *users = strrchr(path, '/');
    *users = 0;
    mkdir(path, 0755);
    *users = '/';
    mkdir(path, 0755);
    info->hProfile = token;
    return 1;
}

EXPORT int UnloadUserProfile(intptr_t token, intptr_t profile)
{
    if (profile == 0 || profile != token) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    return 1;
}

/* The folder as UTF-16 into buffer; with too small a buffer, the size it needs (in characters). */
EXPORT int GetUserProfileDirectory(intptr_t token, uint16_t *buffer, int32_t *size)
{
    char path[PATH_MAX];
    if (size == NULL) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    if (!profile_folder(token, path, sizeof path)) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    int32_t length = (int32_t)strlen(path);
    if (buffer == NULL || *size < length + 1) {
        *size = length + 1;
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    for (int32_t i = 0; i <= length; i++)
        buffer[i] = (unsigned char)path[i];
    *size = length + 1;
    return 1;
}
