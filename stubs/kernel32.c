/* Plain stand-in for the kernel32.dll calls of alvetro-timer, built into bin/libkernel32.so
   and mapped to kernel32.dll by alvetro-timer.exe.config. Process image paths come from
   Linux's /proc/<pid>/exe; power throttling has nothing to do here. */
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include "utf16.h"

/* Windows' pseudo-handle of the current process. */
#define ESTE_PROCESSO ((void *)(intptr_t)-1)

typedef struct Processo {
    int pid;
} Processo;

static void LinkDo(void *h, char *link, size_t tamanho)
{
    if (h == ESTE_PROCESSO) {
        snprintf(link, tamanho, "/proc/self/exe");
    } else {
        snprintf(link, tamanho, "/proc/%d/exe", ((Processo *)h)->pid);
    }
}

void *GetCurrentProcess(void)
{
    return ESTE_PROCESSO;
}

/* A handle only for a process whose image path can be read. */
void *OpenProcess(uint32_t acesso, int32_t herdar, int32_t pid)
{
    char link[64], caminho[4096];
    Processo p = { pid };
    LinkDo(&p, link, sizeof link);
    if (readlink(link, caminho, sizeof caminho) < 0) {
        return NULL;
    }
    Processo *h = malloc(sizeof(Processo));
    *h = p;
    return h;
}

int32_t CloseHandle(void *h)
{
    if (h != ESTE_PROCESSO) {
        free(h);
    }
    return 1;
}

/* tamanho holds the buffer's size in UTF-16 units and comes back as the length written,
   without the terminator. A path that does not fit fails. */
int32_t QueryFullProcessImageNameW(void *h, int32_t flags, uint16_t *nome, int32_t *tamanho)
{
    char link[64], caminho[4096];
    LinkDo(h, link, sizeof link);
    ssize_t n = readlink(link, caminho, sizeof caminho - 1);
    if (n < 0) {
        return 0;
    }
    caminho[n] = 0;
    size_t unidades = utf8_para_utf16(caminho, NULL);
    if (unidades + 1 > (size_t)*tamanho) {
        return 0;
    }
    utf8_para_utf16(caminho, nome);
    nome[unidades] = 0;
    *tamanho = (int32_t)unidades;
    return 1;
}

int32_t SetProcessInformation(void *h, int32_t classe, void *info, int32_t tamanho)
{
    return 1;
}
