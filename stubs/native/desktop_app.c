/*
 * Stand-in for the desktop app (SolsaVik.exe) and its updater (Update.exe, a copy of this program):
 * it only runs and records what it was given, appending "<its file name> <args>" to "<its path>.log".
 * Named SolsaVik it then keeps running until it is ended, as the app does; under another name it exits.
 */
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char self[PATH_MAX], log[PATH_MAX + 8];
    ssize_t n = readlink("/proc/self/exe", self, sizeof self - 1);
    if (n < 0)
        return 1;
    self[n] = '\0';
    const char *name = strrchr(self, '/') ? strrchr(self, '/') + 1 : self;

    snprintf(log, sizeof log, "%s.log", self);
    FILE *f = fopen(log, "a");
    if (f) {
        fputs(name, f);
        for (int i = 1; i < argc; i++)
            fprintf(f, " %s", argv[i]);
        fputc('\n', f);
        fclose(f);
    }

    if (strncmp(name, "SolsaVik", 8) == 0)
        for (;;)
            pause();
    return 0;
}
