/*
 * Stand-in for Windows' iphlpapi.dll, for the one call VpnIzleyici makes: GetBestInterface. Under
 * Mono, [DllImport("iphlpapi.dll")] loads libiphlpapi.so, built from this file:
 *   gcc -shared -fPIC -o libiphlpapi.so iphlpapi.c
 * It answers with the index of the interface of this machine's default route (/proc/net/route),
 * whatever the address asked for, and 1168 (ERROR_NOT_FOUND) when there is none.
 */
#include <net/if.h>
#include <stdio.h>
#include <string.h>

int GetBestInterface(unsigned int destAddr, unsigned int *bestIfIndex)
{
    char satir[256], ad[IF_NAMESIZE + 1];
    unsigned long hedef, maske;
    int bulundu = 0;
    FILE *f = fopen("/proc/net/route", "r");
    (void)destAddr;
    if (!f)
        return 1168;
    while (!bulundu && fgets(satir, sizeof satir, f))
        if (sscanf(satir, "%16s %lx %*x %*x %*d %*d %*d %lx", ad, &hedef, &maske) == 3 && hedef == 0 && maske == 0)
            bulundu = 1;
    fclose(f);
    if (!bulundu || (*bestIfIndex = if_nametoindex(ad)) == 0)
        return 1168;
    return 0;
}
