/*
 * The native helper that NativeMethods loads: reports whether a network interface is online.
 */
#include <ifaddrs.h>
#include <net/if.h>
#include <netinet/in.h>
#include <string.h>
#include <sys/socket.h>

/*
 * Returns non-zero when the named interface is up, has its link (IFF_RUNNING) and has an IPv4
 * address; else 0, also for an unknown name.
 */
int is_interface_online(const char *interface_name)
{
    struct ifaddrs *addresses;
    struct ifaddrs *entry;
    int online = 0;

    if (interface_name == NULL || getifaddrs(&addresses) != 0)
        return 0;

    for (entry = addresses; entry != NULL && !online; entry = entry->ifa_next)
    {
        online = entry->ifa_addr != NULL
            && entry->ifa_addr->sa_family == AF_INET
            && strcmp(entry->ifa_name, interface_name) == 0
            && (entry->ifa_flags & IFF_UP)
            && (entry->ifa_flags & IFF_RUNNING);
    }

    freeifaddrs(addresses);
    return online;
}
