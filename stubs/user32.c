/* Stand-in for Windows' user32.dll under Mono (built as libuser32.dll.so beside TaskWindow.exe):
   only the calls TaskWindow makes, each answering success. There is no system hotkey, capture or
   DPI awareness to set here. */
int RegisterHotKey(void *window, int id, unsigned modifiers, unsigned key) { return 1; }
int UnregisterHotKey(void *window, int id) { return 1; }
int ReleaseCapture(void) { return 1; }
void *SendMessage(void *window, int message, void *wparam, void *lparam) { return 0; }
int SetProcessDpiAwarenessContext(void *context) { return 1; }
