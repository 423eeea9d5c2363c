/* Stand-in for kernel32.dll (Windows only): the calls the program makes, on Linux.
 * GetCurrentThreadId is the kernel thread id; the console mode is kept in memory. */
#define _GNU_SOURCE
#include <stdint.h>
#include <unistd.h>
#include <sys/syscall.h>

#define STD_INPUT_HANDLE (-10)
#define STD_ERROR_HANDLE (-12)

/* stdin: processed, line, echo, window, mouse, insert, quick edit, extended flags; stdout/stderr: processed, wrap */
static uint32_t console_modes[3] = { 0x1F7, 0x3, 0x3 };

unsigned int GetCurrentThreadId(void)
{
    return (unsigned int)syscall(SYS_gettid);
}

/* The handle is the file descriptor + 1, so that no handle is NULL; INVALID_HANDLE_VALUE is -1. */
intptr_t GetStdHandle(int std_handle)
{
    if (std_handle > STD_INPUT_HANDLE || std_handle < STD_ERROR_HANDLE)
        return -1;
    return STD_INPUT_HANDLE - std_handle + 1;
}

static int console_index(intptr_t handle)
{
    return (handle >= 1 && handle <= 3) ? (int)handle - 1 : -1;
}

int GetConsoleMode(intptr_t handle, uint32_t *mode)
{
    int i = console_index(handle);
    if (i < 0)
        return 0;
    *mode = console_modes[i];
    return 1;
}

int SetConsoleMode(intptr_t handle, uint32_t mode)
{
    int i = console_index(handle);
    if (i < 0)
        return 0;
    console_modes[i] = mode;
    return 1;
}

/* A Linux terminal has no console window. */
void *GetConsoleWindow(void)
{
    return 0;
}
