/* Stand-in for the kernel32 functions that ReplayHotkeys calls, on Linux calls: a process handle
   is its pid, and memory is read from /proc/<pid>/maps and process_vm_readv / process_vm_writev,
   answering as Windows does for a 32-bit process. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/uio.h>
#include <unistd.h>

#define USER_END 0x7FFF0000UL

typedef struct
{
	void *BaseAddress;
	void *AllocationBase;
	uint32_t AllocationProtect, RegionSize, State, Protect, Type;
} MEMORY_BASIC_INFORMATION;

static int alive(intptr_t pid)
{
	char path[32];
	sprintf(path, "/proc/%ld", (long)pid);
	return pid > 0 && access(path, F_OK) == 0;
}

intptr_t OpenProcess(uint32_t access, int inherit, uint32_t pid)
{
	return alive(pid) ? pid : 0;
}

int CloseHandle(intptr_t handle)
{
	return handle != 0;
}

int GetExitCodeProcess(intptr_t process, intptr_t *code)
{
	if (process == 0) { return 0; }
	*code = alive(process) ? 259 : 0;
	return 1;
}

uint32_t VirtualQueryEx(intptr_t process, uintptr_t address, MEMORY_BASIC_INFORMATION *info, intptr_t length)
{
	char path[32], perms[8];
	unsigned long start, end = USER_END;
	FILE *maps;

	memset(info, 0, sizeof *info);
	if (address >= USER_END) { return 0; }
	address &= ~0xFFFUL;
	info->BaseAddress = (void *)address;
	sprintf(path, "/proc/%ld/maps", (long)process);
	if ((maps = fopen(path, "r")) == NULL) { return 0; }
	while (fscanf(maps, "%lx-%lx %7s%*[^\n]", &start, &end, perms) == 3)
	{
		if (end <= address) { continue; }
		if (start <= address)
		{
			info->AllocationBase = (void *)start;
			info->State = 0x1000;
			if (perms[2] == 'x') { info->Protect = perms[1] == 'w' ? 0x40 : 0x20; }
			else { info->Protect = perms[1] == 'w' ? 4 : perms[0] == 'r' ? 2 : 1; }
		}
		else { end = start; }
		break;
	}
	fclose(maps);
	if (end > USER_END || end <= address) { end = USER_END; }
	info->RegionSize = end - address;
	return sizeof *info;
}

static int transfer(intptr_t process, uintptr_t address, void *buffer, uint32_t size, intptr_t *done, int write)
{
	struct iovec local = { buffer, size }, remote = { (void *)address, size };
	ssize_t n = write ? process_vm_writev(process, &local, 1, &remote, 1, 0) : process_vm_readv(process, &local, 1, &remote, 1, 0);
	*done = n < 0 ? 0 : n;
	return n == size;
}

int ReadProcessMemory(intptr_t process, uintptr_t address, void *buffer, uint32_t size, intptr_t *done)
{
	return transfer(process, address, buffer, size, done, 0);
}

int WriteProcessMemory(intptr_t process, uintptr_t address, void *buffer, uint32_t size, intptr_t *done)
{
	return transfer(process, address, buffer, size, done, 1);
}
