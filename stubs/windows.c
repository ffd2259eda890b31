/*
 * Stand-in for the Windows host's ntdll, kernel32 and wintrust: the three calls that the program
 * makes through DllImport, answered from this machine. Built by stubs/run into one library that
 * Mono finds as libntdll.so, libkernel32.so and libwintrust.so.
 *   RtlGetVersion      reads WINDOWS_VERSION ("10.0.22631"; unset: 10.0.19045).
 *   GetNativeSystemInfo reports this machine's processor from uname.
 *   WinVerifyTrust     hands the file to Mono's Authenticode checker, chktrust, whose certificate
 *                      store stands in for the Windows trust store.
 */
#include <fcntl.h>
#include <iconv.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/utsname.h>
#include <sys/wait.h>

extern char **environ;

/* Laid out as NativeVersion in src/UpdateArchive.cs. */
typedef struct
{
	uint32_t Size, Major, Minor, Build, Platform;
	uint16_t ServicePack[128];
	uint16_t ServicePackMajor, ServicePackMinor, SuiteMask;
	uint8_t ProductType, Reserved;
} NativeVersion;

/* Laid out as WinTrustData and WinTrustFile in src/Installer.cs. */
typedef struct
{
	uint32_t Size;
	const uint16_t *Path;
	void *File, *Subject;
} WinTrustFile;

typedef struct
{
	uint32_t Size;
	void *Policy, *Client;
	uint32_t UI, Revocation, Choice;
	WinTrustFile *FileInfo;
	uint32_t StateAction;
	void *StateData, *URL;
	uint32_t Flags, Context;
} WinTrustData;

#define STATUS_INVALID_PARAMETER 0xC000000Du
#define TRUST_E_SUBJECT_NOT_TRUSTED 0x800B0004u

int32_t RtlGetVersion(NativeVersion *version)
{
	const char *text = getenv("WINDOWS_VERSION");
	unsigned major, minor, build;
	int length = -1;
	if(text == NULL) text = "10.0.19045";
	/* Three dotted numbers and nothing else; anything else is refused as Windows refuses a bad call. */
	if(strspn(text, "0123456789.") != strlen(text)
		|| sscanf(text, "%u.%u.%u%n", &major, &minor, &build, &length) != 3 || text[length] != '\0')
		return (int32_t)STATUS_INVALID_PARAMETER;
	version->Major = major;
	version->Minor = minor;
	version->Build = build;
	return 0;
}

void GetNativeSystemInfo(void *info)
{
	struct utsname name;
	uint16_t processor = 0xFFFF;
	if(uname(&name) == 0)
	{
		if(strcmp(name.machine, "x86_64") == 0) processor = 9;
		else if(strcmp(name.machine, "aarch64") == 0) processor = 12;
		else if(name.machine[0] == 'i' && name.machine[1] >= '3' && name.machine[1] <= '6'
			&& strcmp(name.machine + 2, "86") == 0) processor = 0;
	}
	memcpy(info, &processor, sizeof processor);
}

/* UTF-16 from the marshalled string to UTF-8 for the file system, through the C library's iconv. */
static char *Utf8(const uint16_t *text)
{
	size_t length = 0;
	while(text[length]) length++;
	size_t left = length * 2, room = length * 3 + 1;
	char *input = (char *)text, *result = calloc(room, 1), *out = result;
	iconv_t convert = iconv_open("UTF-8", "UTF-16LE");
	if(result == NULL || convert == (iconv_t)-1 || iconv(convert, &input, &left, &out, &room) == (size_t)-1)
	{
		free(result);
		result = NULL;
	}
	if(convert != (iconv_t)-1) iconv_close(convert);
	return result;
}

int32_t WinVerifyTrust(void *window, void *action, WinTrustData *data)
{
	(void)window; (void)action;
	if(data == NULL || data->FileInfo == NULL || data->FileInfo->Path == NULL) return (int32_t)TRUST_E_SUBJECT_NOT_TRUSTED;
	char *path = Utf8(data->FileInfo->Path);
	if(path == NULL) return (int32_t)TRUST_E_SUBJECT_NOT_TRUSTED;
	char *arguments[] = { "chktrust", "-q", path, NULL };
	pid_t child;
	int status = -1;
	posix_spawn_file_actions_t quiet;
	posix_spawn_file_actions_init(&quiet);
	posix_spawn_file_actions_addopen(&quiet, 1, "/dev/null", O_WRONLY, 0);
	posix_spawn_file_actions_adddup2(&quiet, 1, 2);
	int started = posix_spawnp(&child, "chktrust", &quiet, NULL, arguments, environ) == 0
		&& waitpid(child, &status, 0) == child;
	posix_spawn_file_actions_destroy(&quiet);
	free(path);
	return started && WIFEXITED(status) && WEXITSTATUS(status) == 0 ? 0 : (int32_t)TRUST_E_SUBJECT_NOT_TRUSTED;
}
