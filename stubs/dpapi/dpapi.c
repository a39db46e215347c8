/*
 * Stand-in for Windows DPAPI off Windows: CryptProtectData and CryptUnprotectData of crypt32.dll
 * and LocalFree of kernel32.dll, as src/Dpapi.cs declares them. The build compiles this file into
 * libcrypt32.dll.so and libkernel32.dll.so, the names under which .NET on Linux finds those DLLs.
 *
 * A blob is AES-256-GCM under a random key of the current user, kept in ~/.rentatra-dpapi.key
 * (mode 0600, made on first use): 12-byte nonce, 16-byte tag, then the ciphertext. Unprotect
 * returns the plain bytes only when the tag verifies under that user's key.
 */
#include <errno.h>
#include <fcntl.h>
#include <pwd.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>
#include <openssl/evp.h>
#include <openssl/rand.h>

#define KEY_LEN 32
#define NONCE_LEN 12
#define TAG_LEN 16

typedef struct {
    int cbData;
    unsigned char *pbData;
} Blob;

/* Reads the current user's key, making it on first use. Returns 0 on success. */
static int user_key(unsigned char key[KEY_LEN])
{
    struct passwd *pw = getpwuid(geteuid());
    if (pw == NULL || pw->pw_dir == NULL) return -1;
    char path[4096];
    if (snprintf(path, sizeof path, "%s/.rentatra-dpapi.key", pw->pw_dir) >= (int)sizeof path) return -1;

    int fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0600);
    if (fd >= 0) {
        int ok = RAND_bytes(key, KEY_LEN) == 1 && write(fd, key, KEY_LEN) == KEY_LEN;
        close(fd);
        if (!ok) unlink(path);
        return ok ? 0 : -1;
    }
    if (errno != EEXIST) return -1;
    fd = open(path, O_RDONLY);
    if (fd < 0) return -1;
    ssize_t n = read(fd, key, KEY_LEN);
    close(fd);
    return n == KEY_LEN ? 0 : -1;
}

/* Runs AES-256-GCM one way; on decrypt, tag is checked. Returns 0 on success. */
static int gcm(int encrypt, const unsigned char *key, const unsigned char *nonce,
               const unsigned char *in, int len, unsigned char *out, unsigned char *tag)
{
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    int n, ok = ctx != NULL
        && EVP_CipherInit_ex(ctx, EVP_aes_256_gcm(), NULL, NULL, NULL, encrypt) == 1
        && EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_IVLEN, NONCE_LEN, NULL) == 1
        && EVP_CipherInit_ex(ctx, NULL, NULL, key, nonce, encrypt) == 1
        && (len == 0 || EVP_CipherUpdate(ctx, out, &n, in, len) == 1)
        && (encrypt || EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_TAG, TAG_LEN, tag) == 1)
        && EVP_CipherFinal_ex(ctx, out + len, &n) == 1
        && (!encrypt || EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_GET_TAG, TAG_LEN, tag) == 1);
    EVP_CIPHER_CTX_free(ctx);
    return ok ? 0 : -1;
}

int CryptProtectData(Blob *pIn, const void *desc, void *entropy, void *reserved, void *prompt,
                     int flags, Blob *pOut)
{
    (void)desc; (void)entropy; (void)reserved; (void)prompt; (void)flags;
    unsigned char key[KEY_LEN];
    if (pIn == NULL || pOut == NULL || pIn->cbData < 0 || user_key(key) != 0) { errno = EINVAL; return 0; }

    int total = NONCE_LEN + TAG_LEN + pIn->cbData;
    unsigned char *out = malloc(total);
    if (out == NULL) return 0;
    if (RAND_bytes(out, NONCE_LEN) != 1
        || gcm(1, key, out, pIn->pbData, pIn->cbData, out + NONCE_LEN + TAG_LEN, out + NONCE_LEN) != 0) {
        free(out);
        errno = EIO;
        return 0;
    }
    pOut->cbData = total;
    pOut->pbData = out;
    return 1;
}

int CryptUnprotectData(Blob *pIn, void *desc, void *entropy, void *reserved, void *prompt,
                       int flags, Blob *pOut)
{
    (void)desc; (void)entropy; (void)reserved; (void)prompt; (void)flags;
    unsigned char key[KEY_LEN];
    if (pIn == NULL || pOut == NULL || pIn->cbData < NONCE_LEN + TAG_LEN || user_key(key) != 0) {
        errno = EINVAL;
        return 0;
    }

    int len = pIn->cbData - NONCE_LEN - TAG_LEN;
    unsigned char *out = malloc(len + 1);
    if (out == NULL) return 0;
    if (gcm(0, key, pIn->pbData, pIn->pbData + NONCE_LEN + TAG_LEN, len, out, pIn->pbData + NONCE_LEN) != 0) {
        free(out);
        errno = EBADMSG;
        return 0;
    }
    pOut->cbData = len;
    pOut->pbData = out;
    return 1;
}

void *LocalFree(void *hMem)
{
    free(hMem);
    return NULL;
}
