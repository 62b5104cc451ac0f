/* Stand-in for the three user32.dll calls of the Canon helper, not Windows: no window message ever waits.
 * EDSDK's events arrive as window messages on Windows; here the EDSDK stand-in registers a callback that
 * PeekMessage runs, so its events reach the helper only while it pumps, on its main thread. */
typedef void (*pump_callback)(void);

static pump_callback pump;

void SetPumpCallback(pump_callback callback) { pump = callback; }

int PeekMessage(void *message, void *window, unsigned first, unsigned last, unsigned remove)
{
    if (pump) pump();
    return 0;
}

int TranslateMessage(const void *message) { return 0; }

void *DispatchMessage(const void *message) { return 0; }
