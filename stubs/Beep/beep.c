/* Device stand-in for Kernel32's Beep, which Mono does not have: it prints the beep instead of
   sounding it. Commander.Radar.dll.config maps the plug-in's DllImport here. */
#include <stdio.h>

int Beep(int freq, int duration)
{
    printf("[Beep] %d Hz, %d ms\n", freq, duration);
    fflush(stdout);
    return 1;
}
