/*
 * Stand-in for kernel32.dll, the Windows system library, under Mono on Linux.
 * It holds only the two functions AppController calls: GlobalMemoryStatus (the RAM figure in the
 * environment line) and FlushFileBuffers (forcing the trace log to disk).
 * DataConverter.exe.config maps kernel32.dll to this library when not on Windows.
 */
#include <stdint.h>
#include <unistd.h>
#include <sys/sysinfo.h>

/* The layout of AppController.MEMORYSTATUS: eight 32-bit fields. */
typedef struct {
	uint32_t dwLength;
	uint32_t dwMemoryLoad;
	uint32_t dwTotalPhys;
	uint32_t dwAvailPhys;
	uint32_t dwTotalPageFile;
	uint32_t dwAvailPageFile;
	uint32_t dwTotalVirtual;
	uint32_t dwAvailVirtual;
} MEMORYSTATUS;

/* A 32-bit field holds at most 4 GB, as with the 32-bit Windows call. */
static uint32_t Cap(uint64_t bytes)
{
	return bytes > UINT32_MAX ? UINT32_MAX : (uint32_t)bytes;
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
