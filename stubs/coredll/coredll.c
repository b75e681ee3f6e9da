/* Stand-in for coredll.dll, the Windows CE system library: only the two functions
   that LastFM.Core and PocketLastFM call through P/Invoke. */
#include <time.h>

unsigned int GetTickCount(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (unsigned int)(now.tv_sec * 1000ULL + now.tv_nsec / 1000000);
}

void SystemIdleTimerReset(void)
{
    /* no device here falls asleep while the radio plays */
}
