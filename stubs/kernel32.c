/* Stand-in for kernel32's GetTickCount64, used only off Windows: StationClock
   calls it through [DllImport("kernel32.dll")], and .NET on Linux finds this
   library as kernel32.dll.so. Milliseconds of a monotonic clock. */
#include <stdint.h>
#include <time.h>

uint64_t GetTickCount64(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (uint64_t)now.tv_sec * 1000u + (uint64_t)now.tv_nsec / 1000000u;
}
