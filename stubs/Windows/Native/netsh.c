/*
 * Stand-in for Windows' netsh, for the interface commands the programs run:
 *     netsh interface ip|ipv4 set address ["]<adapter>["] static <address> <mask> [<gateway>]
 *     netsh interface ip|ipv4 set address <adapter> dhcp
 *     netsh interface ip|ipv4 set dns <adapter> dhcp | static <server>
 *     netsh interface ip|ipv4 add dns <adapter> <server> [index=<n>]
 *     netsh interface ip|ipv4 delete dns <adapter> all | <server>
 *     netsh interface ipv6 set|delete address <adapter> <address>[/<prefix>]
 *     netsh interface ipv6 add|delete route ::/0 <adapter> <gateway>
 *     netsh interface ipv6 add|delete dnsserver <adapter> <server>
 * (the adapter also as name=<adapter>). An adapter of the Windows host (NetConnectionID of
 * wmi/Win32_NetworkAdapter.json in the state folder) has the change applied to its
 * wmi/Win32_NetworkAdapterConfiguration.json instance, and the command is appended to netsh.log there.
 * Otherwise "set address ... static" sets the address and mask of the Linux interface of that name
 * (root needed; the tunnel adapter of the OVOC connector). Any other command is refused with exit code 1,
 * as netsh refuses an unknown one. Built with gcc by the programs that run it, into their output folder.
 */
#include <arpa/inet.h>
#include <errno.h>
#include <net/if.h>
#include <netinet/in.h>
#include <sys/ioctl.h>
#include <sys/socket.h>

#include "hoststate.h"

static int set(int sock, struct ifreq *ifr, unsigned long request, struct in_addr value)
{
    struct sockaddr_in *address = (struct sockaddr_in *)&ifr->ifr_addr;
    memset(address, 0, sizeof *address);
    address->sin_family = AF_INET;
    address->sin_addr = value;
    return ioctl(sock, request, ifr);
}

/* The Linux interface's IPv4 address and mask. */
static int set_linux_address(const char *name, const char *address_text, const char *mask_text)
{
    struct in_addr address, mask;
    if (strlen(name) >= IFNAMSIZ || inet_pton(AF_INET, address_text, &address) != 1
        || inet_pton(AF_INET, mask_text, &mask) != 1) {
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

static int is_family(const char *text, int family)
{
    unsigned char buffer[sizeof(struct in6_addr)];
    return text != NULL && inet_pton(family, text, buffer) == 1;
}

/* The array member key of the configuration, made when it is missing or null. */
static json *array_of(json *config, const char *key)
{
    json *array = json_get(config, key);
    if (array == NULL || array->type != J_ARRAY) {
        array = json_new(J_ARRAY, NULL);
        json_set(config, key, array);
    }
    return array;
}

/* Removes the entries of one family (IPv6 when ip6), or only those equal to value when it is given; with
 * IPAddress the IPSubnet entries at the same places go too. */
static void remove_entries(json *config, const char *key, int ip6, const char *value)
{
    json *array = array_of(config, key), *subnets = strcasecmp(key, "IPAddress") == 0 ? array_of(config, "IPSubnet") : NULL;
    json *item = array->child, *subnet = subnets == NULL ? NULL : subnets->child;
    while (item != NULL) {
        json *next = item->next, *next_subnet = subnet == NULL ? NULL : subnet->next;
        int match = value != NULL ? strcasecmp(item->text, value) == 0 : (strchr(item->text, ':') != NULL) == ip6;
        if (match) {
            json_remove(array, item);
            if (subnet != NULL)
                json_remove(subnets, subnet);
        }
        item = next;
        subnet = next_subnet;
    }
}

/* Inserts value at position (0-based; past the end appends). */
static void insert_entry(json *array, const char *value, int position)
{
    json *node = json_new(J_STRING, value), **slot = &array->child;
    for (int i = 0; i < position && *slot != NULL; i++)
        slot = &(*slot)->next;
    node->next = *slot;
    *slot = node;
}

/* The host adapter's configuration instance, or NULL when the host has no adapter of that name. */
static json *host_adapter(json *configurations, const char *name)
{
    json *adapters = json_load("wmi/Win32_NetworkAdapter.json");
    json *adapter = json_find(adapters, "NetConnectionID", name);
    const char *index = json_text(adapter, "Index");
    char key[32];
    snprintf(key, sizeof key, "%s", index == NULL ? "" : index);
    json_free(adapters);
    return key[0] == 0 ? NULL : json_find(configurations, "Index", key);
}

static int refuse(int argc, char **argv)
{
    fprintf(stderr, "The following command was not found:");
    for (int i = 1; i < argc; i++)
        fprintf(stderr, " %s", argv[i]);
    fprintf(stderr, ".\n");
    return 1;
}

static int invalid(const char *value)
{
    fprintf(stderr, "The parameter is incorrect: %s\n", value == NULL ? "(missing)" : value);
    return 1;
}

/* Applies an IPv4 command (verb, what, arguments after the adapter) to the configuration; 0 or an exit code. */
static int apply_ip4(json *config, const char *verb, const char *what, int argc, char **argv)
{
    if (strcasecmp(verb, "set") == 0 && strcasecmp(what, "address") == 0) {
        if (argc >= 1 && strcasecmp(argv[0], "dhcp") == 0) {
            json_set(config, "DHCPEnabled", json_new(J_TRUE, NULL));
            return 0;
        }
        if (argc < 3 || strcasecmp(argv[0], "static") != 0 || !is_family(argv[1], AF_INET) || !is_family(argv[2], AF_INET)
            || (argc > 3 && !is_family(argv[3], AF_INET)))
            return invalid(argc > 1 ? argv[1] : NULL);
        remove_entries(config, "IPAddress", 0, NULL);
        insert_entry(array_of(config, "IPAddress"), argv[1], 0);
        insert_entry(array_of(config, "IPSubnet"), argv[2], 0);
        remove_entries(config, "DefaultIPGateway", 0, NULL);
        if (argc > 3)
            insert_entry(array_of(config, "DefaultIPGateway"), argv[3], 0);
        json_set(config, "DHCPEnabled", json_new(J_FALSE, NULL));
        json_set(config, "DHCPServer", json_new(J_NULL, NULL));
        return 0;
    }
    if (strcasecmp(what, "dns") != 0 && strcasecmp(what, "dnsservers") != 0)
        return -1;
    json *dns = array_of(config, "DNSServerSearchOrder");
    if (strcasecmp(verb, "set") == 0) {
        if (argc >= 1 && strcasecmp(argv[0], "dhcp") == 0) {
            remove_entries(config, "DNSServerSearchOrder", 0, NULL);
            return 0;
        }
        if (argc < 2 || strcasecmp(argv[0], "static") != 0 || !is_family(argv[1], AF_INET))
            return invalid(argc > 1 ? argv[1] : NULL);
        remove_entries(config, "DNSServerSearchOrder", 0, NULL);
        insert_entry(dns, argv[1], 0);
        return 0;
    }
    if (strcasecmp(verb, "add") == 0) {
        if (argc < 1 || !is_family(argv[0], AF_INET))
            return invalid(argc > 0 ? argv[0] : NULL);
        int position = 1 << 30;
        if (argc > 1 && strncasecmp(argv[1], "index=", 6) == 0)
            position = atoi(argv[1] + 6) - 1;
        remove_entries(config, "DNSServerSearchOrder", 0, argv[0]);
        insert_entry(dns, argv[0], position < 0 ? 0 : position);
        return 0;
    }
    if (strcasecmp(verb, "delete") == 0 && argc >= 1) {
        remove_entries(config, "DNSServerSearchOrder", 0, strcasecmp(argv[0], "all") == 0 ? NULL : argv[0]);
        return 0;
    }
    return -1;
}

/* Applies an IPv6 command to the configuration; 0 or an exit code, -1 for an unknown command. */
static int apply_ip6(json *config, const char *verb, const char *what, int argc, char **argv)
{
    const char *value = argc > 0 ? argv[0] : NULL;
    if (strcasecmp(what, "address") == 0) {
        char address[INET6_ADDRSTRLEN + 8];
        snprintf(address, sizeof address, "%s", value == NULL ? "" : value);
        char *slash = strchr(address, '/');
        if (slash != NULL)
            *slash++ = 0;
        if (!is_family(address, AF_INET6))
            return invalid(value);
        remove_entries(config, "IPAddress", 1, address);
        if (strcasecmp(verb, "set") == 0 || strcasecmp(verb, "add") == 0) {
            json_append(array_of(config, "IPAddress"), json_new(J_STRING, address));
            json_append(array_of(config, "IPSubnet"), json_new(J_STRING, slash != NULL ? slash : "64"));
        } else if (strcasecmp(verb, "delete") != 0) {
            return -1;
        }
        return 0;
    }
    const char *key = strcasecmp(what, "route") == 0 ? "DefaultIPGateway" : strcasecmp(what, "dnsserver") == 0 ? "DNSServerSearchOrder" : NULL;
    if (key == NULL)
        return -1;
    if (strcasecmp(what, "route") == 0) {
        if (value == NULL || strcmp(value, "::/0") != 0)
            return invalid(value);
        argc--;
        argv++;
    }
    if (argc < 1 || !is_family(argv[0], AF_INET6))
        return invalid(argc > 0 ? argv[0] : NULL);
    remove_entries(config, key, 1, argv[0]);
    if (strcasecmp(verb, "add") == 0)
        json_append(array_of(config, key), json_new(J_STRING, argv[0]));
    else if (strcasecmp(verb, "delete") != 0)
        return -1;
    return 0;
}

int main(int argc, char **argv)
{
    if (argc < 6 || strcasecmp(argv[1], "interface") != 0)
        return refuse(argc, argv);
    const char *family = argv[2], *verb = argv[3], *what = argv[4];
    int ip6 = strcasecmp(family, "ipv6") == 0;
    if (!ip6 && strcasecmp(family, "ipv4") != 0 && strcasecmp(family, "ip") != 0)
        return refuse(argc, argv);
    /* ipv6 route commands name the prefix before the adapter */
    int route = ip6 && strcasecmp(what, "route") == 0;
    int name_at = route ? 6 : 5;
    if (argc <= name_at)
        return refuse(argc, argv);
    const char *name = argv[name_at];
    if (strncasecmp(name, "name=", 5) == 0)
        name += 5;
    else if (strncasecmp(name, "interface=", 10) == 0)
        name += 10;

    json *configurations = json_load("wmi/Win32_NetworkAdapterConfiguration.json");
    json *config = host_adapter(configurations, name);
    if (config == NULL) {
        json_free(configurations);
        if (!ip6 && strcasecmp(verb, "set") == 0 && strcasecmp(what, "address") == 0 && argc >= 9
            && strcasecmp(argv[6], "static") == 0)
            return set_linux_address(name, argv[7], argv[8]);
        if (!ip6 && strcasecmp(verb, "set") == 0 && strcasecmp(what, "address") == 0)
            return refuse(argc, argv);
        fprintf(stderr, "Element not found.\n");
        return 1;
    }

    /* the arguments after the adapter (the route prefix goes with them) */
    char *rest[16];
    int count = 0;
    if (route)
        rest[count++] = argv[5];
    for (int i = name_at + 1; i < argc && count < 16; i++)
        rest[count++] = argv[i];
    int result = ip6 ? apply_ip6(config, verb, what, count, rest) : apply_ip4(config, verb, what, count, rest);
    if (result == 0) {
        if (json_save("wmi/Win32_NetworkAdapterConfiguration.json", configurations) != 0) {
            fprintf(stderr, "The configuration of \"%s\" could not be saved: %s\n", name, strerror(errno));
            result = 1;
        } else {
            char path[PATH_MAX];
            state_path(path, sizeof path, "netsh.log");
            FILE *log = fopen(path, "a");
            if (log != NULL) {
                fprintf(log, "netsh");
                for (int i = 1; i < argc; i++)
                    fprintf(log, strchr(argv[i], ' ') != NULL ? " \"%s\"" : " %s", argv[i]);
                fprintf(log, "\n");
                fclose(log);
            }
        }
    }
    json_free(configurations);
    return result < 0 ? refuse(argc, argv) : result;
}
