/* Stand-in for Windows' user32.dll, for running the agent under Mono on Linux.
   Built as libuser32.so, which Mono loads for [DllImport("user32.dll")] when it lies beside the
   exe or on LD_LIBRARY_PATH. It holds only the functions that the agent calls: each one moves no
   pointer and presses no key, returns success, and prints one line to stderr with its name and
   arguments, so that a run shows what the program asked of Windows. */
#include <stdint.h>
#include <stdio.h>

int SetProcessDPIAware(void)
{
    fprintf(stderr, "user32: SetProcessDPIAware()\n");
    return 1;
}

int RegisterHotKey(void *hwnd, int id, unsigned mods, unsigned vk)
{
    fprintf(stderr, "user32: RegisterHotKey(%p, %d, 0x%x, 0x%x)\n", hwnd, id, mods, vk);
    return 1;
}

int UnregisterHotKey(void *hwnd, int id)
{
    fprintf(stderr, "user32: UnregisterHotKey(%p, %d)\n", hwnd, id);
    return 1;
}

int SetCursorPos(int x, int y)
{
    fprintf(stderr, "user32: SetCursorPos(%d, %d)\n", x, y);
    return 1;
}

void mouse_event(unsigned flags, int dx, int dy, int data, uintptr_t extra)
{
    fprintf(stderr, "user32: mouse_event(0x%x, %d, %d, %d, %lu)\n", flags, dx, dy, data, (unsigned long)extra);
}

void keybd_event(unsigned char vk, unsigned char scan, unsigned flags, uintptr_t extra)
{
    fprintf(stderr, "user32: keybd_event(0x%x, 0x%x, 0x%x, %lu)\n", vk, scan, flags, (unsigned long)extra);
}
