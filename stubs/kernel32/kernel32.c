/*
 * Stand-in for kernel32.dll, the Windows system library, under Mono on Linux.
 * It holds only the two functions AppController calls: GlobalMemoryStatus (the RAM figure in the
 * environment line) and FlushFileBuffers (forcing the trace log to disk).
 * DataConverter.exe.config maps kernel32.dll to this library when not on Windows.
 */
#include <stddef.h>
#include <stdint.h>
#include <unistd.h>
#include <sys/sysinfo.h>

/* The layout of AppController.MEMORYSTATUS: two 32-bit fields, then six pointer-sized ones. */
typedef struct {
	uint32_t dwLength;
	uint32_t dwMemoryLoad;
	size_t dwTotalPhys;
	size_t dwAvailPhys;
	size_t dwTotalPageFile;
	size_t dwAvailPageFile;
	size_t dwTotalVirtual;
	size_t dwAvailVirtual;
} MEMORYSTATUS;

/* A 32-bit process is told at most 4 GB, as with the Windows call. */
static size_t Cap(uint64_t bytes)
{
	return bytes > SIZE_MAX ? SIZE_MAX : (size_t)bytes;
}

void GlobalMemoryStatus(MEMORYSTATUS *ms)
{
	struct sysinfo si;
	if (sysinfo(&si) != 0)
		return;
	uint64_t total = (uint64_t)si.totalram * si.mem_unit;
	uint64_t avail = (uint64_t)si.freeram * si.mem_unit;
	ms->dwLength = sizeof(MEMORYSTATUS);
	ms->dwMemoryLoad = total ? (uint32_t)(100 - avail * 100 / total) : 0;
	ms->dwTotalPhys = Cap(total);
	ms->dwAvailPhys = Cap(avail);
}

/* Under Mono the SafeHandle of a FileStream holds the file descriptor. Returns a Win32 BOOL. */
int FlushFileBuffers(intptr_t fd)
{
	return fsync((int)fd) == 0;
}
