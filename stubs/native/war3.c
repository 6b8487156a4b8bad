/* Stand-in for the game process "war3": it holds the marker 1987654321 in the int at 0x6001010,
   as the game's variable does, and prints the variable's value each time it changes. */
#define _GNU_SOURCE
#include <stdio.h>
#include <sys/mman.h>
#include <unistd.h>

int main(void)
{
	char *base = mmap((void *)0x6000000, 0x2000, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
	volatile int *var = (volatile int *)(base + 0x1010);
	int last;

	if (base == MAP_FAILED) { perror("mmap"); return 1; }
	*var = last = 1987654321;
	printf("%p\n", (void *)var);
	fflush(stdout);
	for (;;)
	{
		if (*var != last) { last = *var; printf("%d\n", last); fflush(stdout); }
		usleep(10000);
	}
}
