/* Plain stand-in for the Windows performance counters (pdh.dll), built into bin/libpdh.so
   for alvetro-medidor under Mono. It has the four functions the program calls and serves
   counter samples from the text file named by the environment variable PDH_AMOSTRAS, one
   line per instance:
       <counter path exactly as the program adds it>|<instance name>|<status>|<value>
   Each PdhCollectQueryData reads the file again; no file, no instances. */
#define _GNU_SOURCE
#include <locale.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "utf16.h"

#define PDH_MORE_DATA 0x800007D2u
#define PDH_NO_DATA 0x800007D5u

typedef struct Instancia {
    char *nome;
    uint32_t status;
    double valor;
} Instancia;

typedef struct Contador {
    struct Contador *proximo;
    char *caminho;
    Instancia *itens;
    uint32_t n;
} Contador;

typedef struct Consulta {
    Contador *contadores;
} Consulta;

/* PDH_FMT_COUNTERVALUE_ITEM_W with a double value: 24 bytes on 64-bit. */
typedef struct Item {
    uint16_t *nome;
    uint32_t status;
    double valor;
} Item;

uint32_t PdhOpenQueryW(const uint16_t *fonte, intptr_t usuario, Consulta **consulta)
{
    *consulta = calloc(1, sizeof(Consulta));
    return 0;
}

uint32_t PdhAddEnglishCounterW(Consulta *consulta, const uint16_t *caminho, intptr_t usuario, Contador **contador)
{
    Contador *c = calloc(1, sizeof(Contador));
    c->caminho = utf16_para_utf8(caminho);
    c->proximo = consulta->contadores;
    consulta->contadores = c;
    *contador = c;
    return 0;
}

uint32_t PdhCollectQueryData(Consulta *consulta)
{
    for (Contador *c = consulta->contadores; c; c = c->proximo) {
        for (uint32_t i = 0; i < c->n; i++) {
            free(c->itens[i].nome);
        }
        free(c->itens);
        c->itens = NULL;
        c->n = 0;
    }
    const char *arquivo = getenv("PDH_AMOSTRAS");
    FILE *f = arquivo ? fopen(arquivo, "r") : NULL;
    if (!f) {
        return 0;
    }
    /* Values are read with a dot for decimals, whatever the process locale. */
    locale_t c_locale = newlocale(LC_NUMERIC_MASK, "C", (locale_t)0);
    char *linha = NULL;
    size_t capacidade = 0;
    while (getline(&linha, &capacidade, f) >= 0) {
        linha[strcspn(linha, "\r\n")] = 0;
        char *nome = strchr(linha, '|');
        char *status = nome ? strchr(nome + 1, '|') : NULL;
        char *valor = status ? strchr(status + 1, '|') : NULL;
        if (!valor) {
            continue;
        }
        *nome++ = *status++ = *valor++ = 0;
        for (Contador *c = consulta->contadores; c; c = c->proximo) {
            if (strcmp(c->caminho, linha) != 0) {
                continue;
            }
            c->itens = realloc(c->itens, (c->n + 1) * sizeof(Instancia));
            c->itens[c->n].nome = strdup(nome);
            c->itens[c->n].status = (uint32_t)strtoul(status, NULL, 0);
            c->itens[c->n].valor = strtod_l(valor, NULL, c_locale);
            c->n++;
        }
    }
    free(linha);
    freelocale(c_locale);
    fclose(f);
    return 0;
}

/* Items first, then their UTF-16 names, all in the caller's buffer. Without a buffer, or with
   one too small, it gives the size needed and the count with PDH_MORE_DATA. */
uint32_t PdhGetFormattedCounterArrayW(Contador *c, uint32_t formato, uint32_t *tamanho, uint32_t *contagem, void *buffer)
{
    *contagem = c->n;
    if (c->n == 0) {
        return PDH_NO_DATA;
    }
    size_t preciso = c->n * sizeof(Item);
    for (uint32_t i = 0; i < c->n; i++) {
        preciso += (utf8_para_utf16(c->itens[i].nome, NULL) + 1) * sizeof(uint16_t);
    }
    if (!buffer || *tamanho < preciso) {
        *tamanho = (uint32_t)preciso;
        return PDH_MORE_DATA;
    }
    Item *itens = buffer;
    uint16_t *nomes = (uint16_t *)(itens + c->n);
    for (uint32_t i = 0; i < c->n; i++) {
        itens[i].nome = nomes;
        itens[i].status = c->itens[i].status;
        itens[i].valor = c->itens[i].valor;
        nomes += utf8_para_utf16(c->itens[i].nome, nomes);
        *nomes++ = 0;
    }
    *tamanho = (uint32_t)preciso;
    return 0;
}
