/* Stand-in for Windows Credential Manager (advapi32.dll: CredReadW, CredWriteW, CredDeleteW,
 * CredFree), which can't be had on Linux. Built as libadvapi32.so beside BriveTro.AutoCad.dll,
 * where Mono finds it for DllImport("advapi32.dll"). Each credential's blob is a file under
 * $HOME/.credentiale/, named after the target (letters, digits and '-' kept, anything else
 * as _XXXX, the UTF-16 code unit in hex). Layout: CREDENTIALW, 64-bit, as Cheie.CREDENTIAL. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <fcntl.h>
#include <unistd.h>
#include <sys/stat.h>

typedef uint16_t WCHAR;
typedef struct { uint32_t Low, High; } FILETIME;
typedef struct {
    uint32_t Flags, Type;
    WCHAR *TargetName, *Comment;
    FILETIME LastWritten;
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist, AttributeCount;
    void *Attributes;
    WCHAR *TargetAlias, *UserName;
} CREDENTIALW;

static size_t lungime(const WCHAR *s) { size_t n = 0; while (s[n]) n++; return n; }

/* $HOME/.credentiale/<target as a safe name>; creates the folder when asked. */
static int cale(const WCHAR *tinta, char *c, size_t max, int creeaza)
{
    const char *home = getenv("HOME");
    if (!home || !tinta) return 0;
    int n = snprintf(c, max, "%s/.credentiale", home);
    if (creeaza) mkdir(c, 0700);
    c[n++] = '/';
    for (; *tinta; tinta++) {
        WCHAR w = *tinta;
        if (n + 6 >= (int)max) return 0;
        if ((w >= 'a' && w <= 'z') || (w >= 'A' && w <= 'Z') || (w >= '0' && w <= '9') || w == '-') c[n++] = (char)w;
        else n += snprintf(c + n, max - n, "_%04X", w);
    }
    c[n] = 0;
    return 1;
}

int CredWriteW(const CREDENTIALW *cr, uint32_t flags)
{
    char c[4096];
    (void)flags;
    if (!cr || !cale(cr->TargetName, c, sizeof c, 1)) return 0;
    int f = open(c, O_WRONLY | O_CREAT | O_TRUNC, 0600);
    if (f < 0) return 0;
    ssize_t scris = cr->CredentialBlobSize ? write(f, cr->CredentialBlob, cr->CredentialBlobSize) : 0;
    return close(f) == 0 && scris == (ssize_t)cr->CredentialBlobSize;
}

/* One malloc'd block: the struct, then TargetName, then the blob. CredFree frees it. */
int CredReadW(const WCHAR *tinta, uint32_t type, uint32_t flags, CREDENTIALW **rez)
{
    char c[4096];
    struct stat st;
    (void)flags;
    *rez = NULL;
    if (!cale(tinta, c, sizeof c, 0)) return 0;
    FILE *f = fopen(c, "rb");
    if (!f) return 0;
    size_t nt = (lungime(tinta) + 1) * sizeof(WCHAR);
    size_t nb = fstat(fileno(f), &st) == 0 ? (size_t)st.st_size : 0;
    CREDENTIALW *cr = calloc(1, sizeof *cr + nt + nb);
    if (!cr) { fclose(f); return 0; }
    cr->Type = type;
    cr->Persist = 2; /* CRED_PERSIST_LOCAL_MACHINE */
    cr->TargetName = (WCHAR *)(cr + 1);
    memcpy(cr->TargetName, tinta, nt);
    cr->CredentialBlob = (uint8_t *)(cr + 1) + nt;
    cr->CredentialBlobSize = (uint32_t)fread(cr->CredentialBlob, 1, nb, f);
    fclose(f);
    *rez = cr;
    return 1;
}

int CredDeleteW(const WCHAR *tinta, uint32_t type, uint32_t flags)
{
    char c[4096];
    (void)type; (void)flags;
    return cale(tinta, c, sizeof c, 0) && unlink(c) == 0;
}

void CredFree(void *p) { free(p); }
