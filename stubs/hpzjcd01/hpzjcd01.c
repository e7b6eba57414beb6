/*
 * Stand-in for the maker's native discovery library hpzjcd01 (SDI_*): finds the addresses
 * of a MAC in this system's neighbour tables (IPv4 in /proc/net/arp, IPv6 through netlink).
 * Only the four functions and the SDIERR values CyvoNex's DiscoverDevice uses.
 */
#include <arpa/inet.h>
#include <ctype.h>
#include <linux/neighbour.h>
#include <linux/netlink.h>
#include <linux/rtnetlink.h>
#include <stdio.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define SDI_SUCCESS 0
#define SDI_GENERAL_ERROR 3
#define SDI_INVALID_INDEX 5
#define SDI_NOT_ENOUGH_CHAR_SPACE 17
#define SDI_NO_V6_ADDRESSES 33

#define MAX_DEVICES 16

static char discovered[MAX_DEVICES][64];
static int numDiscovered;
/* the IPv6 neighbours of the MAC, separated by spaces, and their number */
static char discoveredV6[MAX_DEVICES * INET6_ADDRSTRLEN];
static unsigned int numDiscoveredV6;

/* The MAC's hexadecimal digits in lower case, without separators */
static void normalize(const char *mac, char *out, size_t size)
{
    size_t n = 0;
    for (; mac != NULL && *mac != '\0' && n + 1 < size; mac++)
    {
        if (isxdigit((unsigned char)*mac))
        {
            out[n++] = (char)tolower((unsigned char)*mac);
        }
    }
    out[n] = '\0';
}

/* Appends each IPv6 neighbour of the MAC (normalized) to discoveredV6, from a netlink dump */
static void findIPv6Neighbours(const char *wanted)
{
    struct
    {
        struct nlmsghdr header;
        struct ndmsg message;
    } request;
    char reply[16384], found[32], ip[INET6_ADDRSTRLEN];
    int done = 0;
    int table = socket(AF_NETLINK, SOCK_RAW, NETLINK_ROUTE);

    discoveredV6[0] = '\0';
    numDiscoveredV6 = 0;
    if (table < 0)
    {
        return;
    }
    memset(&request, 0, sizeof(request));
    request.header.nlmsg_len = sizeof(request);
    request.header.nlmsg_type = RTM_GETNEIGH;
    request.header.nlmsg_flags = NLM_F_REQUEST | NLM_F_DUMP;
    request.message.ndm_family = AF_INET6;
    if (send(table, &request, sizeof(request), 0) < 0)
    {
        close(table);
        return;
    }
    while (!done)
    {
        int length = (int)recv(table, reply, sizeof(reply), 0);
        struct nlmsghdr *header;
        if (length <= 0)
        {
            break;
        }
        for (header = (struct nlmsghdr *)reply; NLMSG_OK(header, length); header = NLMSG_NEXT(header, length))
        {
            struct ndmsg *neighbour = NLMSG_DATA(header);
            struct rtattr *attribute;
            int attributes = (int)RTM_PAYLOAD(header);
            const unsigned char *mac = NULL;
            const void *destination = NULL;

            if (header->nlmsg_type == NLMSG_DONE || header->nlmsg_type == NLMSG_ERROR)
            {
                done = 1;
                break;
            }
            /* as in the IPv4 table, entries still unresolved are left out */
            if (header->nlmsg_type != RTM_NEWNEIGH || (neighbour->ndm_state & (NUD_INCOMPLETE | NUD_FAILED)) != 0)
            {
                continue;
            }
            for (attribute = RTM_RTA(neighbour); RTA_OK(attribute, attributes); attribute = RTA_NEXT(attribute, attributes))
            {
                if (attribute->rta_type == NDA_DST && RTA_PAYLOAD(attribute) == 16)
                {
                    destination = RTA_DATA(attribute);
                }
                else if (attribute->rta_type == NDA_LLADDR && RTA_PAYLOAD(attribute) == 6)
                {
                    mac = RTA_DATA(attribute);
                }
            }
            if (mac == NULL || destination == NULL || numDiscoveredV6 >= MAX_DEVICES)
            {
                continue;
            }
            snprintf(found, sizeof(found), "%02x%02x%02x%02x%02x%02x", mac[0], mac[1], mac[2], mac[3], mac[4], mac[5]);
            if (strcmp(found, wanted) == 0 && inet_ntop(AF_INET6, destination, ip, sizeof(ip)) != NULL)
            {
                if (numDiscoveredV6++ > 0)
                {
                    strcat(discoveredV6, " ");
                }
                strcat(discoveredV6, ip);
            }
        }
    }
    close(table);
}

int SDI_discoverMAC(const char *addr, const char *modelFilter, void *callback, void *privateData)
{
    char wanted[32], line[256], ip[64], hwType[16], flags[16], hw[64], found[32];
    FILE *table = fopen("/proc/net/arp", "r");

    numDiscovered = 0;
    if (table == NULL)
    {
        return SDI_GENERAL_ERROR;
    }
    normalize(addr, wanted, sizeof(wanted));

    /* skip the heading line */
    if (fgets(line, sizeof(line), table) != NULL)
    {
        while (fgets(line, sizeof(line), table) != NULL && numDiscovered < MAX_DEVICES)
        {
            if (sscanf(line, "%63s %15s %15s %63s", ip, hwType, flags, hw) == 4)
            {
                normalize(hw, found, sizeof(found));
                if (strcmp(found, wanted) == 0 && strcmp(flags, "0x0") != 0)
                {
                    strcpy(discovered[numDiscovered++], ip);
                }
            }
        }
    }
    fclose(table);

    /* a MAC that only IPv6 neighbours hold is still one device, without an IPv4 address */
    findIPv6Neighbours(wanted);
    if (numDiscovered == 0 && numDiscoveredV6 > 0)
    {
        discovered[numDiscovered++][0] = '\0';
    }
    return SDI_SUCCESS;
}

int SDI_getNumDiscoveredDevices(int *numDevices)
{
    *numDevices = numDiscovered;
    return SDI_SUCCESS;
}

/* With no buffer, answers the size needed; with one, copies the address */
int SDI_getIPAddress(int index, char *addr, unsigned int bufSize, unsigned int *sizeCopied)
{
    size_t size;
    if (index < 0 || index >= numDiscovered)
    {
        *sizeCopied = 0;
        return SDI_INVALID_INDEX;
    }
    size = strlen(discovered[index]) + 1;
    *sizeCopied = (unsigned int)size;
    if (addr == NULL || bufSize < size)
    {
        return SDI_NOT_ENOUGH_CHAR_SPACE;
    }
    memcpy(addr, discovered[index], size);
    return SDI_SUCCESS;
}

/* The MAC's IPv6 neighbours, separated by spaces: with no buffer, answers the size needed */
int SDI_getIPv6Addresses(int index, char *addrList, unsigned int bufSize, unsigned int *numAddresses, unsigned int *numCopied)
{
    size_t size;
    *numAddresses = 0;
    *numCopied = 0;
    if (index < 0 || index >= numDiscovered)
    {
        return SDI_INVALID_INDEX;
    }
    if (numDiscoveredV6 == 0)
    {
        return SDI_NO_V6_ADDRESSES;
    }
    size = strlen(discoveredV6) + 1;
    *numAddresses = numDiscoveredV6;
    *numCopied = (unsigned int)size;
    if (addrList == NULL || bufSize < size)
    {
        return SDI_NOT_ENOUGH_CHAR_SPACE;
    }
    memcpy(addrList, discoveredV6, size);
    return SDI_SUCCESS;
}
