/* Plain stand-in for the Windows kernel timer (ntdll.dll), built into bin/libntdll.so for
   alvetro-timer under Mono. Resolutions are in 100 ns units: coarsest 156250, finest 5000.
   The current resolution is the one this process holds, 156250 while it holds none. */
#include <stdint.h>

#define MAIS_LENTA 156250u
#define MAIS_RAPIDA 5000u

/* The resolution this process holds; 0 while it holds none. */
static uint32_t segurada;

int32_t NtSetTimerResolution(uint32_t desejada, int32_t definir, uint32_t *atual)
{
    segurada = definir ? desejada : 0;
    *atual = segurada ? segurada : MAIS_LENTA;
    return 0;
}

int32_t NtQueryTimerResolution(uint32_t *maisLenta, uint32_t *maisRapida, uint32_t *atual)
{
    *maisLenta = MAIS_LENTA;
    *maisRapida = MAIS_RAPIDA;
    *atual = segurada ? segurada : MAIS_LENTA;
    return 0;
}
