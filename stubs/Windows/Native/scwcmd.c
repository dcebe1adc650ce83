/*
 * Stand-in for the Security Configuration Wizard's scwcmd, for the runs the programs start:
 *     scwcmd configure /p:<policy file>      applies the security policy file
 *     scwcmd rollback /m:<computer>          rolls the last applied policy back
 * The policies applied to this host are securitypolicies.txt of the state folder, one file path a line, the
 * last one in force; a rollback takes the last line away. Only the local computer is reached.
 */
#include "hoststate.h"

int main(int argc, char **argv)
{
    char path[PATH_MAX];
    state_path(path, sizeof path, "securitypolicies.txt");
    if (argc == 3 && strcasecmp(argv[1], "configure") == 0 && strncasecmp(argv[2], "/p:", 3) == 0) {
        const char *policy = argv[2] + 3;
        if (access(policy, R_OK) != 0) {
            fprintf(stderr, "The security policy file '%s' was not found.\n", policy);
            return 2;
        }
        FILE *applied = fopen(path, "a");
        if (applied == NULL) {
            perror(path);
            return 1;
        }
        fprintf(applied, "%s\n", policy);
        fclose(applied);
        return 0;
    }
    if (argc == 3 && strcasecmp(argv[1], "rollback") == 0 && strncasecmp(argv[2], "/m:", 3) == 0) {
        char host[256];
        gethostname(host, sizeof host);
        host[sizeof host - 1] = 0;
        host[strcspn(host, ".")] = 0;
        const char *computer = argv[2] + 3;
        if (strcasecmp(computer, host) != 0 && strcasecmp(computer, "localhost") != 0 && strcmp(computer, ".") != 0) {
            fprintf(stderr, "The computer '%s' could not be reached.\n", computer);
            return 1;
        }
        FILE *applied = fopen(path, "r");
        char lines[64][PATH_MAX];
        int count = 0;
        while (applied != NULL && count < 64 && fgets(lines[count], PATH_MAX, applied) != NULL)
            count++;
        if (applied != NULL)
            fclose(applied);
        if (count == 0) {
            fprintf(stderr, "There is no applied security policy to roll back.\n");
            return 1;
        }
        applied = fopen(path, "w");
        for (int i = 0; i < count - 1; i++)
            fputs(lines[i], applied);
        fclose(applied);
        return 0;
    }
    fprintf(stderr, "scwcmd: the command is not valid.\n");
    return 1;
}
