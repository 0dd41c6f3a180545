/* Stand-in for the few user32.dll window calls the programs make: no window is found and nothing
 * is done, so LocalWebSocketService and SynoVel run without a Windows desktop. */
#include <stddef.h>

void *FindWindow(const char *className, const char *windowName) { (void)className; (void)windowName; return NULL; }
int ShowWindow(void *hwnd, int type) { (void)hwnd; (void)type; return 0; }
int SetWindowPos(void *hwnd, int after, int x, int y, int w, int h, int flags)
{
    (void)hwnd; (void)after; (void)x; (void)y; (void)w; (void)h; (void)flags;
    return 0;
}
int SetForegroundWindow(void *hwnd) { (void)hwnd; return 0; }
void *GetDesktopWindow(void) { return NULL; }
