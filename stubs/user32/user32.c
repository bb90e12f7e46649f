/* Stand-in for the two user32.dll calls of the KB recorder (004 src/Documentation) off Windows, mapped to
 * this library with Mono's dllmap. No foreground window is known here, so both answer 0 and the recorder
 * falls back to the primary screen. */
#include <stdint.h>

void *GetForegroundWindow(void) { return 0; }

uint32_t GetWindowThreadProcessId(void *window, int32_t *processId)
{
    (void)window;
    if (processId) *processId = 0;
    return 0;
}
