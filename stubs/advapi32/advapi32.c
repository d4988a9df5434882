/* Stand-in for advapi32.dll's Credential Manager calls (CredWriteW, CredReadW, CredDeleteW, CredFree), for the tests on
   Linux only: an in-memory store of generic credentials keyed by target name. advapi32.targets builds it into the test
   output as libadvapi32.dll.so, the name .NET probes on Linux for [DllImport("advapi32.dll")]. Windows uses the real one. */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_NOT_FOUND 1168

typedef uint16_t wch;
typedef struct {
    int32_t Flags, Type;
    wch *TargetName, *Comment;
    uint32_t LastWritten[2];
    int32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    int32_t Persist, AttributeCount;
    void *Attributes;
    wch *TargetAlias, *UserName;
} CREDENTIALW;

typedef struct Entry { struct Entry *next; int32_t type; wch *target; wch *user; int32_t size; uint8_t *blob; } Entry;

static Entry *entries;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static size_t wlen(const wch *s) { size_t n = 0; while (s && s[n]) n++; return n; }

static wch *wdup(const wch *s)
{
    size_t n = (wlen(s) + 1) * sizeof(wch);
    wch *d = malloc(n);
    if (s) memcpy(d, s, n); else d[0] = 0;
    return d;
}

static Entry **find(const wch *target, int32_t type)
{
    size_t n = (wlen(target) + 1) * sizeof(wch);
    for (Entry **e = &entries; *e; e = &(*e)->next)
        if ((*e)->type == type && memcmp((*e)->target, target, n) == 0) return e;
    return NULL;
}

static void drop(Entry **e)
{
    Entry *x = *e;
    *e = x->next;
    free(x->target); free(x->user); free(x->blob); free(x);
}

int32_t CredWriteW(const CREDENTIALW *c, uint32_t flags)
{
    (void)flags;
    Entry *x = calloc(1, sizeof(Entry));
    x->type = c->Type;
    x->target = wdup(c->TargetName);
    x->user = wdup(c->UserName);
    x->size = c->CredentialBlobSize;
    x->blob = malloc(x->size > 0 ? x->size : 1);
    if (x->size > 0) memcpy(x->blob, c->CredentialBlob, x->size);
    pthread_mutex_lock(&lock);
    Entry **old = find(x->target, x->type);
    if (old) drop(old);
    x->next = entries;
    entries = x;
    pthread_mutex_unlock(&lock);
    return 1;
}

int32_t CredReadW(const wch *target, uint32_t type, uint32_t flags, CREDENTIALW **out)
{
    (void)flags;
    pthread_mutex_lock(&lock);
    Entry **e = find(target, (int32_t)type);
    if (!e) { pthread_mutex_unlock(&lock); *out = NULL; errno = ERROR_NOT_FOUND; return 0; }
    Entry *x = *e;
    size_t tn = (wlen(x->target) + 1) * sizeof(wch), un = (wlen(x->user) + 1) * sizeof(wch);
    CREDENTIALW *c = calloc(1, sizeof(CREDENTIALW) + tn + un + x->size);
    uint8_t *p = (uint8_t *)(c + 1);
    c->Type = x->type;
    c->TargetName = memcpy(p, x->target, tn); p += tn;
    c->UserName = memcpy(p, x->user, un); p += un;
    c->CredentialBlobSize = x->size;
    c->CredentialBlob = memcpy(p, x->blob, x->size);
    pthread_mutex_unlock(&lock);
    *out = c;
    return 1;
}

int32_t CredDeleteW(const wch *target, uint32_t type, int32_t flags)
{
    (void)flags;
    pthread_mutex_lock(&lock);
    Entry **e = find(target, (int32_t)type);
    if (e) drop(e);
    pthread_mutex_unlock(&lock);
    if (!e) { errno = ERROR_NOT_FOUND; return 0; }
    return 1;
}

void CredFree(void *p) { free(p); }
