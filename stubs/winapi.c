/* Stand-in for the Windows calls Pantrylight makes (SetDllDirectory in kernel32, SetProcessDPIAware and
   ShowWindow in user32), which Mono on Linux lacks: each does nothing and reports success. */
int SetDllDirectory(const void *path) { return 1; }
int SetProcessDPIAware(void) { return 1; }
int ShowWindow(void *window, int command) { return 1; }
