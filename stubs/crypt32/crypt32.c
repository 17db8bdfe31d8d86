/*
 * Stand-in for Windows DPAPI on Linux: the three functions the main program imports from
 * crypt32.dll (CryptProtectData, CryptUnprotectData) and kernel32.dll (LocalFree). It is not
 * Windows' DPAPI and its blobs are not compatible with it; it exists so that the stores built on
 * ProtectedCredentialStore can run and be tested here.
 *
 * Like DPAPI it really encrypts, binds the data to the current user and to the optional entropy:
 * data protected with one entropy does not open with another. The user's secret is a random
 * 32-byte key kept in a file readable only by that user: $GAMEVOICE_CRYPT32_KEY if set, else
 * $XDG_CONFIG_HOME/gamevoice-crypt32-stub/user.key (or ~/.config/...), created on first use.
 *
 * Construction (encrypt-then-MAC, all from SHA-256 written below):
 *   k      = HMAC(userKey, "key" || SHA256(entropy))
 *   encKey = HMAC(k, "enc"), macKey = HMAC(k, "mac")
 *   stream = HMAC(encKey, nonce || counter32be) for counter = 0, 1, ...
 *   blob   = "GVD1" || nonce(16 random bytes) || (data XOR stream) || HMAC(macKey, "GVD1" || nonce || ciphertext)
 * Unprotect checks the tag in constant time before decrypting. A wrong entropy, another user's
 * key or damaged bytes fail with errno 13 (the number of Windows' ERROR_INVALID_DATA), which
 * .NET reads back through Marshal.GetLastWin32Error.
 *
 * Build: gcc -shared -fPIC -O2 -o libcrypt32.so crypt32.c
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct {
    uint32_t cbData;
    unsigned char *pbData;
} DATA_BLOB;

/* ---- SHA-256 (FIPS 180-4) ---- */

typedef struct {
    uint32_t state[8];
    uint64_t length;
    unsigned char buffer[64];
    size_t used;
} sha256_ctx;

static const uint32_t K256[64] = {
    0x428a2f98, 0x71374491, 0xb5c0fbcf, 0xe9b5dba5, 0x3956c25b, 0x59f111f1, 0x923f82a4, 0xab1c5ed5,
    0xd807aa98, 0x12835b01, 0x243185be, 0x550c7dc3, 0x72be5d74, 0x80deb1fe, 0x9bdc06a7, 0xc19bf174,
    0xe49b69c1, 0xefbe4786, 0x0fc19dc6, 0x240ca1cc, 0x2de92c6f, 0x4a7484aa, 0x5cb0a9dc, 0x76f988da,
    0x983e5152, 0xa831c66d, 0xb00327c8, 0xbf597fc7, 0xc6e00bf3, 0xd5a79147, 0x06ca6351, 0x14292967,
    0x27b70a85, 0x2e1b2138, 0x4d2c6dfc, 0x53380d13, 0x650a7354, 0x766a0abb, 0x81c2c92e, 0x92722c85,
    0xa2bfe8a1, 0xa81a664b, 0xc24b8b70, 0xc76c51a3, 0xd192e819, 0xd6990624, 0xf40e3585, 0x106aa070,
    0x19a4c116, 0x1e376c08, 0x2748774c, 0x34b0bcb5, 0x391c0cb3, 0x4ed8aa4a, 0x5b9cca4f, 0x682e6ff3,
    0x748f82ee, 0x78a5636f, 0x84c87814, 0x8cc70208, 0x90befffa, 0xa4506ceb, 0xbef9a3f7, 0xc67178f2
};

#define ROTR(x, n) (((x) >> (n)) | ((x) << (32 - (n))))

static void sha256_block(sha256_ctx *ctx, const unsigned char *block)
{
    uint32_t w[64], a, b, c, d, e, f, g, h;
    for (int i = 0; i < 16; i++)
        w[i] = (uint32_t)block[4 * i] << 24 | (uint32_t)block[4 * i + 1] << 16 | (uint32_t)block[4 * i + 2] << 8 | block[4 * i + 3];
    for (int i = 16; i < 64; i++) {
        uint32_t s0 = ROTR(w[i - 15], 7) ^ ROTR(w[i - 15], 18) ^ (w[i - 15] >> 3);
        uint32_t s1 = ROTR(w[i - 2], 17) ^ ROTR(w[i - 2], 19) ^ (w[i - 2] >> 10);
        w[i] = w[i - 16] + s0 + w[i - 7] + s1;
    }
    a = ctx->state[0]; b = ctx->state[1]; c = ctx->state[2]; d = ctx->state[3];
    e = ctx->state[4]; f = ctx->state[5]; g = ctx->state[6]; h = ctx->state[7];
    for (int i = 0; i < 64; i++) {
        uint32_t t1 = h + (ROTR(e, 6) ^ ROTR(e, 11) ^ ROTR(e, 25)) + ((e & f) ^ (~e & g)) + K256[i] + w[i];
        uint32_t t2 = (ROTR(a, 2) ^ ROTR(a, 13) ^ ROTR(a, 22)) + ((a & b) ^ (a & c) ^ (b & c));
        h = g; g = f; f = e; e = d + t1; d = c; c = b; b = a; a = t1 + t2;
    }
    ctx->state[0] += a; ctx->state[1] += b; ctx->state[2] += c; ctx->state[3] += d;
    ctx->state[4] += e; ctx->state[5] += f; ctx->state[6] += g; ctx->state[7] += h;
}

static void sha256_init(sha256_ctx *ctx)
{
    static const uint32_t initial[8] = {
        0x6a09e667, 0xbb67ae85, 0x3c6ef372, 0xa54ff53a, 0x510e527f, 0x9b05688c, 0x1f83d9ab, 0x5be0cd19
    };
    memcpy(ctx->state, initial, sizeof initial);
    ctx->length = 0;
    ctx->used = 0;
}

static void sha256_update(sha256_ctx *ctx, const unsigned char *data, size_t size)
{
    ctx->length += size;
    while (size > 0) {
        size_t take = 64 - ctx->used < size ? 64 - ctx->used : size;
        memcpy(ctx->buffer + ctx->used, data, take);
        ctx->used += take;
        data += take;
        size -= take;
        if (ctx->used == 64) {
            sha256_block(ctx, ctx->buffer);
            ctx->used = 0;
        }
    }
}

static void sha256_final(sha256_ctx *ctx, unsigned char out[32])
{
    uint64_t bits = ctx->length * 8;
    unsigned char pad = 0x80, zero = 0, length[8];
    sha256_update(ctx, &pad, 1);
    while (ctx->used != 56) sha256_update(ctx, &zero, 1);
    for (int i = 0; i < 8; i++) length[i] = (unsigned char)(bits >> (56 - 8 * i));
    sha256_update(ctx, length, 8);
    for (int i = 0; i < 8; i++) {
        out[4 * i] = (unsigned char)(ctx->state[i] >> 24);
        out[4 * i + 1] = (unsigned char)(ctx->state[i] >> 16);
        out[4 * i + 2] = (unsigned char)(ctx->state[i] >> 8);
        out[4 * i + 3] = (unsigned char)ctx->state[i];
    }
}

/* ---- HMAC-SHA-256 over up to three concatenated parts ---- */

static void hmac_sha256(const unsigned char key[32],
                        const unsigned char *a, size_t na,
                        const unsigned char *b, size_t nb,
                        const unsigned char *c, size_t nc,
                        unsigned char out[32])
{
    unsigned char pad[64], inner[32];
    sha256_ctx ctx;
    memset(pad, 0x36, 64);
    for (int i = 0; i < 32; i++) pad[i] ^= key[i];
    sha256_init(&ctx);
    sha256_update(&ctx, pad, 64);
    if (na) sha256_update(&ctx, a, na);
    if (nb) sha256_update(&ctx, b, nb);
    if (nc) sha256_update(&ctx, c, nc);
    sha256_final(&ctx, inner);
    memset(pad, 0x5c, 64);
    for (int i = 0; i < 32; i++) pad[i] ^= key[i];
    sha256_init(&ctx);
    sha256_update(&ctx, pad, 64);
    sha256_update(&ctx, inner, 32);
    sha256_final(&ctx, out);
}

/* ---- the user's key ---- */

static int read_fully(int fd, unsigned char *buffer, size_t size)
{
    size_t done = 0;
    while (done < size) {
        ssize_t got = read(fd, buffer + done, size - done);
        if (got < 0 && errno == EINTR) continue;
        if (got <= 0) return -1;
        done += (size_t)got;
    }
    return 0;
}

static int key_path(char *path, size_t size)
{
    const char *explicit_path = getenv("GAMEVOICE_CRYPT32_KEY");
    if (explicit_path && *explicit_path)
        return snprintf(path, size, "%s", explicit_path) < (int)size ? 0 : -1;
    const char *config = getenv("XDG_CONFIG_HOME");
    const char *home = getenv("HOME");
    char directory[4096];
    if (config && *config) snprintf(directory, sizeof directory, "%s/gamevoice-crypt32-stub", config);
    else if (home && *home) snprintf(directory, sizeof directory, "%s/.config/gamevoice-crypt32-stub", home);
    else return -1;
    /* Creates the parent .config when missing; an existing directory is fine. */
    char parent[4096];
    snprintf(parent, sizeof parent, "%s", directory);
    char *slash = strrchr(parent, '/');
    if (slash) { *slash = 0; mkdir(parent, 0700); }
    if (mkdir(directory, 0700) != 0 && errno != EEXIST) return -1;
    return snprintf(path, size, "%s/user.key", directory) < (int)size ? 0 : -1;
}

/* Reads the user's key, creating it from /dev/urandom on first use. The key is written to a
 * temporary file and linked into place, so a concurrent first use settles on one complete file:
 * the loser reads the winner's key. */
static int load_user_key(unsigned char key[32])
{
    char path[4200];
    if (key_path(path, sizeof path) != 0) return -1;
    for (int attempt = 0; attempt < 50; attempt++) {
        int fd = open(path, O_RDONLY);
        if (fd >= 0) {
            int result = read_fully(fd, key, 32);
            close(fd);
            if (result == 0) return 0;
            usleep(10000); /* a creator may still be writing it */
            continue;
        }
        if (errno != ENOENT) return -1;
        unsigned char fresh[32];
        int urandom = open("/dev/urandom", O_RDONLY);
        if (urandom < 0) return -1;
        int result = read_fully(urandom, fresh, 32);
        close(urandom);
        if (result != 0) return -1;
        char temporary[4300];
        snprintf(temporary, sizeof temporary, "%s.%ld.tmp", path, (long)getpid());
        fd = open(temporary, O_WRONLY | O_CREAT | O_TRUNC, 0600);
        if (fd < 0) return -1;
        if (write(fd, fresh, 32) != 32) { close(fd); unlink(temporary); return -1; }
        fsync(fd);
        close(fd);
        /* link fails with EEXIST when another process created the key first; either way the
         * file now holds a complete key. */
        if (link(temporary, path) != 0 && errno != EEXIST) { unlink(temporary); return -1; }
        unlink(temporary);
    }
    return -1;
}

static int derive_keys(const DATA_BLOB *entropy, unsigned char enc_key[32], unsigned char mac_key[32])
{
    unsigned char user_key[32], entropy_hash[32], key[32];
    sha256_ctx ctx;
    if (load_user_key(user_key) != 0) return -1;
    sha256_init(&ctx);
    if (entropy && entropy->cbData) sha256_update(&ctx, entropy->pbData, entropy->cbData);
    sha256_final(&ctx, entropy_hash);
    hmac_sha256(user_key, (const unsigned char *)"key", 3, entropy_hash, 32, NULL, 0, key);
    hmac_sha256(key, (const unsigned char *)"enc", 3, NULL, 0, NULL, 0, enc_key);
    hmac_sha256(key, (const unsigned char *)"mac", 3, NULL, 0, NULL, 0, mac_key);
    memset(user_key, 0, sizeof user_key);
    memset(key, 0, sizeof key);
    return 0;
}

static void apply_stream(const unsigned char enc_key[32], const unsigned char nonce[16],
                         const unsigned char *in, unsigned char *out, size_t size)
{
    unsigned char block[32], counter[4];
    for (size_t offset = 0, index = 0; offset < size; offset += 32, index++) {
        counter[0] = (unsigned char)(index >> 24); counter[1] = (unsigned char)(index >> 16);
        counter[2] = (unsigned char)(index >> 8); counter[3] = (unsigned char)index;
        hmac_sha256(enc_key, nonce, 16, counter, 4, NULL, 0, block);
        for (size_t i = 0; i < 32 && offset + i < size; i++) out[offset + i] = in[offset + i] ^ block[i];
    }
    memset(block, 0, sizeof block);
}

static const unsigned char MAGIC[4] = { 'G', 'V', 'D', '1' };
enum { HEADER = 4 + 16, TAG = 32 };

#define FAIL(code) do { errno = (code); return 0; } while (0)

EXPORT int CryptProtectData(DATA_BLOB *pDataIn, const void *szDataDescr, DATA_BLOB *pOptionalEntropy,
                            void *pvReserved, void *pPromptStruct, uint32_t dwFlags, DATA_BLOB *pDataOut)
{
    (void)szDataDescr; (void)pvReserved; (void)pPromptStruct; (void)dwFlags;
    if (!pDataIn || !pDataOut || (pDataIn->cbData && !pDataIn->pbData)) FAIL(EINVAL);
    unsigned char enc_key[32], mac_key[32], nonce[16];
    if (derive_keys(pOptionalEntropy, enc_key, mac_key) != 0) FAIL(EIO);
    int urandom = open("/dev/urandom", O_RDONLY);
    if (urandom < 0 || read_fully(urandom, nonce, 16) != 0) { if (urandom >= 0) close(urandom); FAIL(EIO); }
    close(urandom);
    size_t size = (size_t)HEADER + pDataIn->cbData + TAG;
    unsigned char *blob = malloc(size);
    if (!blob) FAIL(ENOMEM);
    memcpy(blob, MAGIC, 4);
    memcpy(blob + 4, nonce, 16);
    apply_stream(enc_key, nonce, pDataIn->pbData, blob + HEADER, pDataIn->cbData);
    hmac_sha256(mac_key, blob, HEADER, blob + HEADER, pDataIn->cbData, NULL, 0, blob + HEADER + pDataIn->cbData);
    memset(enc_key, 0, sizeof enc_key);
    memset(mac_key, 0, sizeof mac_key);
    pDataOut->cbData = (uint32_t)size;
    pDataOut->pbData = blob;
    return 1;
}

EXPORT int CryptUnprotectData(DATA_BLOB *pDataIn, void **ppszDataDescr, DATA_BLOB *pOptionalEntropy,
                              void *pvReserved, void *pPromptStruct, uint32_t dwFlags, DATA_BLOB *pDataOut)
{
    (void)pvReserved; (void)pPromptStruct; (void)dwFlags;
    if (ppszDataDescr) *ppszDataDescr = NULL;
    if (!pDataIn || !pDataOut || (pDataIn->cbData && !pDataIn->pbData)) FAIL(EINVAL);
    if (pDataIn->cbData < HEADER + TAG || memcmp(pDataIn->pbData, MAGIC, 4) != 0) FAIL(13);
    size_t size = pDataIn->cbData - HEADER - TAG;
    const unsigned char *cipher = pDataIn->pbData + HEADER;
    unsigned char enc_key[32], mac_key[32], tag[32];
    if (derive_keys(pOptionalEntropy, enc_key, mac_key) != 0) FAIL(EIO);
    hmac_sha256(mac_key, pDataIn->pbData, HEADER, cipher, size, NULL, 0, tag);
    unsigned char difference = 0;
    for (int i = 0; i < TAG; i++) difference |= tag[i] ^ cipher[size + i];
    memset(mac_key, 0, sizeof mac_key);
    if (difference) { memset(enc_key, 0, sizeof enc_key); FAIL(13); }
    /* One spare byte keeps the allocation non-empty for empty data. */
    unsigned char *plain = malloc(size + 1);
    if (!plain) { memset(enc_key, 0, sizeof enc_key); FAIL(ENOMEM); }
    apply_stream(enc_key, pDataIn->pbData + 4, cipher, plain, size);
    memset(enc_key, 0, sizeof enc_key);
    pDataOut->cbData = (uint32_t)size;
    pDataOut->pbData = plain;
    return 1;
}

/* kernel32's LocalFree: releases what the two functions above allocated; returns NULL on success. */
EXPORT void *LocalFree(void *hMem)
{
    free(hMem);
    return NULL;
}
