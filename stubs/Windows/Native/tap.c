/*
 * Stand-in for the TAP-Windows adapter's calls into kernel32.dll: CreateFile of
 * "\\.\Global\<NetCfgInstanceId>.tap" and DeviceIoControl with the TAP driver's control codes, on
 * Linux's tun device (/dev/net/tun, IFF_TUN | IFF_NO_PI), which carries the same bare IP packets.
 * The adapter's instance id (from the registry stand-in) is the name of the tun interface.
 * Creating the interface needs CAP_NET_ADMIN (root).
 * Windows.csproj builds it with logon.c into libkernel32.dll.so, the name .NET probes on Linux for
 * DllImport("kernel32.dll"), and copies that to Kernel32.dll.so for DllImport("Kernel32.dll").
 * The handle is the file descriptor; .NET's SafeFileHandle closes it. Failures set errno to a
 * Windows error code, which .NET hands to Marshal.GetLastWin32Error() when SetLastError = true.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <linux/if_tun.h>
#include <linux/netlink.h>
#include <linux/rtnetlink.h>
#include <net/if.h>
#include <stdint.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/socket.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_GEN_FAILURE 31
#define ERROR_INVALID_PARAMETER 87

/* CTL_CODE(FILE_DEVICE_UNKNOWN, request, METHOD_BUFFERED, FILE_ANY_ACCESS) */
#define TAP_CONTROL_CODE(request) ((0x22u << 16) | ((request) << 2))
#define TAP_IOCTL_SET_MEDIA_STATUS TAP_CONTROL_CODE(6u)
#define TAP_IOCTL_CONFIG_TUN TAP_CONTROL_CODE(10u)

static int windows_error(int error)
{
    return (error == EPERM || error == EACCES) ? ERROR_ACCESS_DENIED : ERROR_GEN_FAILURE;
}

/* Deletes the interface: a tun interface whose descriptor is still held (a read pending on it
   keeps it open after .NET closes the handle) is busy for a new open; deleting it ends that read. */
static int delete_link(const char *name)
{
    struct {
        struct nlmsghdr header;
        struct ifinfomsg info;
    } request;
    char reply[1024];
    unsigned int index = if_nametoindex(name);
    if (index == 0)
        return -1;
    int sock = socket(AF_NETLINK, SOCK_RAW | SOCK_CLOEXEC, NETLINK_ROUTE);
    if (sock < 0)
        return -1;
    memset(&request, 0, sizeof request);
    request.header.nlmsg_len = NLMSG_LENGTH(sizeof request.info);
    request.header.nlmsg_type = RTM_DELLINK;
    request.header.nlmsg_flags = NLM_F_REQUEST | NLM_F_ACK;
    request.info.ifi_family = AF_UNSPEC;
    request.info.ifi_index = (int)index;
    int result = -1;
    if (send(sock, &request, request.header.nlmsg_len, 0) >= 0) {
        ssize_t n = recv(sock, reply, sizeof reply, 0);
        struct nlmsghdr *answer = (struct nlmsghdr *)reply;
        if (n >= (ssize_t)NLMSG_LENGTH(sizeof(struct nlmsgerr)) && answer->nlmsg_type == NLMSG_ERROR)
            result = ((struct nlmsgerr *)NLMSG_DATA(answer))->error == 0 ? 0 : -1;
    }
    close(sock);
    return result;
}

EXPORT intptr_t CreateFile(const char *filename, uint32_t access, uint32_t share, int32_t security,
                           uint32_t creation, int32_t flags, intptr_t template_file)
{
    static const char prefix[] = "\\\\.\\Global\\", suffix[] = ".tap";
    size_t length = filename == NULL ? 0 : strlen(filename);
    size_t name = length - (sizeof prefix - 1) - (sizeof suffix - 1);
    if (length <= sizeof prefix + sizeof suffix - 2 || strncmp(filename, prefix, sizeof prefix - 1) != 0
        || strcmp(filename + length - (sizeof suffix - 1), suffix) != 0 || name >= IFNAMSIZ) {
        errno = ERROR_FILE_NOT_FOUND;
        return -1;
    }
    struct ifreq ifr;
    memset(&ifr, 0, sizeof ifr);
    memcpy(ifr.ifr_name, filename + sizeof prefix - 1, name);
    ifr.ifr_flags = IFF_TUN | IFF_NO_PI;

    int fd = open("/dev/net/tun", O_RDWR | O_CLOEXEC);
    if (fd < 0) {
        errno = errno == ENOENT ? ERROR_FILE_NOT_FOUND : windows_error(errno);
        return -1;
    }
    int result = ioctl(fd, TUNSETIFF, &ifr);
    if (result < 0 && errno == EBUSY && delete_link(ifr.ifr_name) == 0)
        result = ioctl(fd, TUNSETIFF, &ifr);
    if (result < 0) {
        int error = errno;
        close(fd);
        errno = windows_error(error);
        return -1;
    }
    return fd;
}

EXPORT int32_t DeviceIoControl(intptr_t device, uint32_t code, void *in, uint32_t in_size, void *out,
                               uint32_t out_size, int32_t *returned, intptr_t overlapped)
{
    struct ifreq ifr;
    if (returned != NULL)
        *returned = 0;
    memset(&ifr, 0, sizeof ifr);
    if (ioctl((int)device, TUNGETIFF, &ifr) < 0) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    switch (code) {
    case TAP_IOCTL_SET_MEDIA_STATUS: {
        /* 1 connected, 0 disconnected: the interface is brought up or down. */
        if (in == NULL || in_size < 4) {
            errno = ERROR_INVALID_PARAMETER;
            return 0;
        }
        int32_t connected;
        memcpy(&connected, in, sizeof connected);
        int sock = socket(AF_INET, SOCK_DGRAM | SOCK_CLOEXEC, 0);
        int ok = sock >= 0 && ioctl(sock, SIOCGIFFLAGS, &ifr) == 0;
        if (ok) {
            ifr.ifr_flags = connected ? (ifr.ifr_flags | IFF_UP) : (ifr.ifr_flags & ~IFF_UP);
            ok = ioctl(sock, SIOCSIFFLAGS, &ifr) == 0;
        }
        int error = errno;
        if (sock >= 0)
            close(sock);
        if (!ok) {
            errno = windows_error(error);
            return 0;
        }
        return 1;
    }
    case TAP_IOCTL_CONFIG_TUN:
        /* Local address, remote network and mask, which the TAP driver needs to pass IP packets
           without ARP; a tun interface passes them as they are, routed by its own address. */
        if (in == NULL || in_size < 12) {
            errno = ERROR_INVALID_PARAMETER;
            return 0;
        }
        return 1;
    default:
        errno = ERROR_INVALID_FUNCTION;
        return 0;
    }
}
