/* Plain stand-in for the Windows calls that the add-in makes; the operating system is the host here.
   Built as libuser32.so, libkernel32.so and libadvapi32.so, where Mono looks for user32.dll,
   kernel32.dll and advapi32.dll. Each call that acts prints what it was asked; nothing is shut down. */
#include <stdio.h>
#include <string.h>

#define SAY(...) (printf(__VA_ARGS__), fflush(stdout))

/* The stand-in desktop holds one window, the host's render window. */
#define RENDER_WINDOW 0x10010
#define PROCESS ((void *)-1)
#define TOKEN ((void *)0x20)
#define SHUTDOWN_LUID 19LL

#pragma pack(push, 1)
typedef struct { int count; long long luid; int attr; } TokPriv1Luid;
#pragma pack(pop)

int FindWindow(const char *cls, const char *title)
{
	return cls && title && !strcmp(cls, "eHome Render Window") && !strcmp(title, "Windows Media Center") ? RENDER_WINDOW : 0;
}

int ShowWindow(int hwnd, int cmd)
{
	SAY("ShowWindow(%#x, %d)\n", hwnd, cmd);
	return hwnd == RENDER_WINDOW;
}

void *GetCurrentProcess(void)
{
	return PROCESS;
}

int OpenProcessToken(void *proc, int access, void **tok)
{
	*tok = proc == PROCESS ? TOKEN : NULL;
	return *tok != NULL;
}

int CloseHandle(void *h)
{
	return h == TOKEN;
}

int LookupPrivilegeValue(const char *host, const char *name, long long *luid)
{
	if (strcmp(name, "SeShutdownPrivilege"))
		return 0;
	*luid = SHUTDOWN_LUID;
	return 1;
}

int AdjustTokenPrivileges(void *tok, int disall, TokPriv1Luid *priv, int len, void *prev, void *relen)
{
	SAY("AdjustTokenPrivileges(count %d, LUID %lld, attributes %d)\n", priv->count, priv->luid, priv->attr);
	return tok == TOKEN;
}

int ExitWindowsEx(int flags, int reason)
{
	SAY("ExitWindowsEx(flags %d, reason %d): stand-in, nothing is shut down\n", flags, reason);
	return 1;
}
