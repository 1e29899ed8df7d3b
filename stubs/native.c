/* Stand-in for the native side of Module1's imports, which is not to be had here: the host
 * application (MagAppInterface and its critical sections), the C++ runtime (po, the module's
 * operator new; pj, the text of a std::string) and kernel32's lstrlenW. The build compiles it as
 * lib<Unknown>.so and kernel32.dll.so, the names the .NET runtime probes. */
#define _GNU_SOURCE
#include <iconv.h>
#include <sched.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>

/* One arena mapped below 2 GiB, because the callers keep pointers in 32-bit ints. */
#define ARENA_SIZE (64u << 20)

static char *arena;
static size_t used;
static int heap_lock;

/* A critical section is 24 bytes at any 4-byte-aligned address; its first word is the lock. */
int MagInitCriticalSection(int *cs)
{
	__atomic_store_n(cs, 0, __ATOMIC_RELEASE);
	return 0;
}

int MagEnterCriticalSection(int *cs)
{
	while (__atomic_exchange_n(cs, 1, __ATOMIC_ACQUIRE))
	{
		sched_yield();
	}
	return 0;
}

int MagLeaveCriticalSection(int *cs)
{
	__atomic_store_n(cs, 0, __ATOMIC_RELEASE);
	return 0;
}

int MagDeleteCriticalSection(int *cs)
{
	(void)cs;
	return 0;
}

void *po(uint32_t size)
{
	void *block = NULL;
	uint64_t rounded = ((uint64_t)size + 7) & ~(uint64_t)7;
	MagEnterCriticalSection(&heap_lock);
	for (uintptr_t at = 0x10000000; !arena && at + ARENA_SIZE <= 0x80000000u; at += 0x10000000)
	{
		char *m = mmap((void *)at, ARENA_SIZE, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
		if (m == (char *)at)
		{
			arena = m;
		}
		else if (m != MAP_FAILED)
		{
			munmap(m, ARENA_SIZE);
		}
	}
	if (arena && rounded <= ARENA_SIZE - used)
	{
		block = arena + used;
		used += rounded;
	}
	MagLeaveCriticalSection(&heap_lock);
	return block;
}

int lstrlenW(const uint16_t *s)
{
	int n = 0;
	while (s[n] != 0)
	{
		n++;
	}
	return n;
}

/* The std::string stand-in (basic_string) holds a pointer to its NUL-terminated text at its start. */
const char *pj(const char **s)
{
	return *s;
}

/* A malloc'd UTF-8 copy of narrow text, or of UTF-16 text when wide. */
static char *utf8(const void *s, int wide)
{
	if (!wide)
	{
		return strdup(s);
	}
	size_t inleft = 2 * (size_t)lstrlenW(s), outleft = 3 * inleft / 2;
	char *in = (char *)s, *out = malloc(outleft + 1), *o = out;
	iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
	iconv(cd, &in, &inleft, &o, &outleft);
	iconv_close(cd);
	*o = 0;
	return out;
}

uint32_t MagAppInterface(void *module, int action, int arg, void *param)
{
	(void)module;
	int wide = action == 18 || action == 20;
	if (action == 13 || action == 18)
	{
		/* Panel load: the folder's address travels in arg, the file name in param. */
		char *folder = utf8((void *)(uintptr_t)(uint32_t)arg, wide), *file = utf8(param, wide);
		char *path = malloc(strlen(folder) + strlen(file) + 2);
		sprintf(path, "%s/%s", folder, file);
		FILE *f = fopen(path, "rb");
		free(folder);
		free(file);
		free(path);
		if (f == NULL)
		{
			return 0;
		}
		fclose(f);
		return (uint32_t)(uintptr_t)po(1);
	}
	if (action == 19 || action == 20)
	{
		/* Message box: a pointer to the text leads the param block; the answer is OK. */
		char *text = utf8(*(void **)param, wide);
		printf("%s\n", text);
		fflush(stdout);
		free(text);
		return 1;
	}
	return 0;
}
