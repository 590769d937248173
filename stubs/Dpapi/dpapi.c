/* Stand-in for Windows data protection (crypt32.dll CryptProtectData / CryptUnprotectData) and
 * kernel32.dll LocalFree, which Mono on Linux lacks; RalreTec.dll.config maps both DLLs here.
 * Protecting is a plain copy of the bytes: no key is made and nothing is hidden. */
#include <stdlib.h>
#include <string.h>

typedef struct { int cb; unsigned char *pb; } Blob;

static int copy(const Blob *in, Blob *out)
{
    if (!in || !out || in->cb < 0) return 0;
    out->pb = malloc(in->cb > 0 ? in->cb : 1);
    if (!out->pb) return 0;
    memcpy(out->pb, in->pb, in->cb);
    out->cb = in->cb;
    return 1;
}

int CryptProtectData(const Blob *in, const void *desc, const Blob *entropy, void *reserved, void *prompt, int flags, Blob *out)
{
    return copy(in, out);
}

int CryptUnprotectData(const Blob *in, void *desc, const Blob *entropy, void *reserved, void *prompt, int flags, Blob *out)
{
    return copy(in, out);
}

void *LocalFree(void *h)
{
    free(h);
    return NULL;
}
