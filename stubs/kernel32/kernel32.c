/* Stand-in for kernel32's GetTickCount64, which this machine lacks: the milliseconds since boot,
   from the Linux clock that /proc/uptime reads. Built into libkernel32.so beside the exe. */
#include <stdint.h>
#include <time.h>

uint64_t GetTickCount64(void)
{
    struct timespec now;
    clock_gettime(CLOCK_BOOTTIME, &now);
    return (uint64_t) now.tv_sec * 1000 + now.tv_nsec / 1000000;
}
