/*
 * Stand-in for Windows' netsh, for the command that sets an adapter's static IPv4 address:
 *     netsh interface ipv4 set address name="<adapter>" static <address> <mask>
 * ("ip" also stands for "ipv4"). It sets the address and mask of the Linux interface of that name
 * (root needed). Any other command is refused with exit code 1, as netsh refuses an unknown one.
 * Built with gcc by the program that runs it, into its output folder as "netsh".
 */
#include <arpa/inet.h>
#include <errno.h>
#include <net/if.h>
#include <netinet/in.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <sys/ioctl.h>
#include <sys/socket.h>
#include <unistd.h>

static int set(int sock, struct ifreq *ifr, unsigned long request, struct in_addr value)
{
    struct sockaddr_in *address = (struct sockaddr_in *)&ifr->ifr_addr;
    memset(address, 0, sizeof *address);
    address->sin_family = AF_INET;
    address->sin_addr = value;
    return ioctl(sock, request, ifr);
}

int main(int argc, char **argv)
{
    struct in_addr address, mask;
    if (argc < 9 || strcasecmp(argv[1], "interface") != 0
        || (strcasecmp(argv[2], "ipv4") != 0 && strcasecmp(argv[2], "ip") != 0)
        || strcasecmp(argv[3], "set") != 0 || strcasecmp(argv[4], "address") != 0
        || strncasecmp(argv[5], "name=", 5) != 0 || strcasecmp(argv[6], "static") != 0) {
        fprintf(stderr, "The following command was not found:");
        for (int i = 1; i < argc; i++)
            fprintf(stderr, " %s", argv[i]);
        fprintf(stderr, ".\n");
        return 1;
    }
    const char *name = argv[5] + 5;
    if (strlen(name) >= IFNAMSIZ || inet_pton(AF_INET, argv[7], &address) != 1
        || inet_pton(AF_INET, argv[8], &mask) != 1) {
        fprintf(stderr, "The parameter is incorrect.\n");
        return 1;
    }

    struct ifreq ifr;
    memset(&ifr, 0, sizeof ifr);
    strncpy(ifr.ifr_name, name, IFNAMSIZ - 1);
    int sock = socket(AF_INET, SOCK_DGRAM, 0);
    if (sock < 0 || set(sock, &ifr, SIOCSIFADDR, address) != 0 || set(sock, &ifr, SIOCSIFNETMASK, mask) != 0) {
        fprintf(stderr, "Setting the address of \"%s\" failed: %s\n", name, strerror(errno));
        return 1;
    }
    close(sock);
    return 0;
}
