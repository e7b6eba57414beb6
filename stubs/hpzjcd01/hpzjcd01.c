/*
 * Stand-in for the maker's native discovery library hpzjcd01 (SDI_*): finds the address
 * of a MAC in this system's neighbour table (/proc/net/arp). Only the four functions and
 * the SDIERR values CyvoNex's DiscoverDevice uses.
 */
#include <ctype.h>
#include <stdio.h>
#include <string.h>

#define SDI_SUCCESS 0
#define SDI_GENERAL_ERROR 3
#define SDI_INVALID_INDEX 5
#define SDI_NOT_ENOUGH_CHAR_SPACE 17
#define SDI_NO_V6_ADDRESSES 33

#define MAX_DEVICES 16

static char discovered[MAX_DEVICES][64];
static int numDiscovered;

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

/* The neighbour table holds IPv4 addresses only */
int SDI_getIPv6Addresses(int index, char *addrList, unsigned int bufSize, unsigned int *numAddresses, unsigned int *numCopied)
{
    *numAddresses = 0;
    *numCopied = 0;
    return SDI_NO_V6_ADDRESSES;
}
