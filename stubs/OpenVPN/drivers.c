/* Stand-in for the TAP/DCO driver installer (WinClient.VPN.OpenVpnDrivers.exe) that the OpenVPN
 * wrapper runs as "create tap", "create dco" or "delete"; drivers cannot be installed here. It
 * records each request in OpenVpnDrivers.log beside itself and answers with the installer's exit
 * code: 0 when done, 1 for a request it does not know. */
#include <libgen.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char self[4096] = "", log[4200];
    int known = (argc == 3 && !strcmp(argv[1], "create") && (!strcmp(argv[2], "tap") || !strcmp(argv[2], "dco")))
             || (argc == 2 && !strcmp(argv[1], "delete"));
    if (readlink("/proc/self/exe", self, sizeof self - 1) > 0) {
        snprintf(log, sizeof log, "%s/OpenVpnDrivers.log", dirname(self));
        FILE *f = fopen(log, "a");
        if (f) {
            for (int i = 1; i < argc; i++)
                fprintf(f, i > 1 ? " %s" : "%s", argv[i]);
            fprintf(f, "\n");
            fclose(f);
        }
    }
    if (!known) {
        fprintf(stderr, "usage: %s create tap|dco | delete\n", argv[0]);
        return 1;
    }
    printf("%s %s: done\n", argv[1], argc == 3 ? argv[2] : "adapter");
    return 0;
}
