/* Stand-in for Windows' kernel32.dll, FreeConsole alone: there is no Windows console to detach from here, so it reports success. */
int FreeConsole(void) { return 1; }
