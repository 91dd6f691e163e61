/* Stand-in for the network reset tool (TorneriaVPN.VPN.ResetIkev2.exe) that the app's reset window
 * runs as "[dism ][/server:<name>]"; it resets Windows network settings, which cannot be done here.
 * It records its arguments in ResetIkev2.log beside itself and exits 0. */
#include <libgen.h>
#include <stdio.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char self[4096] = "", log[4200];
    if (readlink("/proc/self/exe", self, sizeof self - 1) > 0) {
        snprintf(log, sizeof log, "%s/ResetIkev2.log", dirname(self));
        FILE *f = fopen(log, "a");
        if (f) {
            for (int i = 1; i < argc; i++)
                fprintf(f, i > 1 ? " %s" : "%s", argv[i]);
            fprintf(f, "\n");
            fclose(f);
        }
    }
    return 0;
}
