/* Stand-in for the Windows DLLs user32, dwmapi and kernel32 under Mono off Windows: the build
   compiles this file into libuser32.so, libdwmapi.so and libkernel32.so next to Trophist.exe,
   where Mono looks for user32.dll, dwmapi.dll and kernel32.dll. Each entry point that Native
   declares does nothing and reports success; there is no window manager or job object here. */
#include <stdint.h>

typedef intptr_t handle;

int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(handle window, int msg, intptr_t wparam, intptr_t lparam) { return 0; }
int PostMessage(handle window, int msg, intptr_t wparam, intptr_t lparam) { return 1; }
handle GetSystemMenu(handle window, int revert) { return 1; }
int TrackPopupMenu(handle menu, unsigned flags, int x, int y, int reserved, handle window, void *rect) { return 0; }
int GetSystemMetrics(int index) { return 0; }
int SetWindowPos(handle window, handle after, int x, int y, int cx, int cy, unsigned flags) { return 1; }
int DwmSetWindowAttribute(handle window, int attribute, const int *value, int size) { return 0; }
handle CreateJobObject(void *attributes, const void *name) { return 1; }
int SetInformationJobObject(handle job, int info_class, const void *info, unsigned length) { return 1; }
int AssignProcessToJobObject(handle job, handle process) { return 1; }
