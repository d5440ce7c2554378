/*
 * Stand-in for Windows data protection outside Windows: Crypt32.dll's CryptProtectData and
 * CryptUnprotectData and Kernel32.dll's LocalFree, with the signatures WindowsDataProtector
 * declares. The build compiles this file with gcc into libCrypt32.so and copies it as
 * libKernel32.so; Mono loads both from beside the assembly.
 *
 * Data is sealed with AES-256-GCM (OpenSSL's libcrypto) under a random key made for the current
 * user on first use and kept in ${XDG_CONFIG_HOME:-~/.config}/dpapi-standin/key, readable only by
 * that user. Unprotecting fails for data this key did not seal, or that was changed.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <openssl/evp.h>
#include <openssl/rand.h>

typedef struct {
    uint32_t cbData;
    unsigned char *pbData;
} DATA_BLOB;

#define KEY_SIZE 32
#define NONCE_SIZE 12
#define TAG_SIZE 16
static const unsigned char Magic[4] = { 'M', 'C', 'D', 'P' };
#define HEADER_SIZE (sizeof(Magic) + NONCE_SIZE + TAG_SIZE)

static int fail(void)
{
    errno = EINVAL;
    return 0;
}

static int read_all(int fd, unsigned char *buffer, size_t size)
{
    size_t done = 0;
    while (done < size) {
        ssize_t n = read(fd, buffer + done, size - done);
        if (n <= 0) return 0;
        done += (size_t)n;
    }
    return 1;
}

/* Loads the user's key, creating the folder and a new random key the first time. */
static int user_key(unsigned char key[KEY_SIZE])
{
    char folder[4096], path[4200];
    const char *config = getenv("XDG_CONFIG_HOME");
    const char *home = getenv("HOME");
    if (config && *config) snprintf(folder, sizeof folder, "%s/dpapi-standin", config);
    else if (home && *home) snprintf(folder, sizeof folder, "%s/.config/dpapi-standin", home);
    else return 0;
    snprintf(path, sizeof path, "%s/key", folder);

    int fd = open(path, O_RDONLY);
    if (fd >= 0) {
        int ok = read_all(fd, key, KEY_SIZE);
        close(fd);
        return ok;
    }

    char parent[4096];
    snprintf(parent, sizeof parent, "%s", folder);
    char *slash = strrchr(parent, '/');
    if (slash && slash != parent) {
        *slash = '\0';
        mkdir(parent, 0700);
    }
    mkdir(folder, 0700);
    if (RAND_bytes(key, KEY_SIZE) != 1) return 0;
    fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0600);
    if (fd < 0) {
        /* Another process created it first: use that one. */
        fd = open(path, O_RDONLY);
        if (fd < 0) return 0;
        int ok = read_all(fd, key, KEY_SIZE);
        close(fd);
        return ok;
    }
    int ok = write(fd, key, KEY_SIZE) == KEY_SIZE;
    close(fd);
    return ok;
}

static int seal(const unsigned char *key, int encrypt, const unsigned char *nonce, unsigned char *tag,
                const unsigned char *input, int length, unsigned char *output)
{
    int ok = 0, written = 0, final = 0;
    EVP_CIPHER_CTX *context = EVP_CIPHER_CTX_new();
    if (!context) return 0;
    if (EVP_CipherInit_ex(context, EVP_aes_256_gcm(), NULL, key, nonce, encrypt) == 1
        && EVP_CipherUpdate(context, NULL, &written, Magic, sizeof(Magic)) == 1
        && (length == 0 || EVP_CipherUpdate(context, output, &written, input, length) == 1)
        && (encrypt || EVP_CIPHER_CTX_ctrl(context, EVP_CTRL_GCM_SET_TAG, TAG_SIZE, tag) == 1)
        && EVP_CipherFinal_ex(context, output + (length == 0 ? 0 : written), &final) == 1
        && (!encrypt || EVP_CIPHER_CTX_ctrl(context, EVP_CTRL_GCM_GET_TAG, TAG_SIZE, tag) == 1))
        ok = 1;
    EVP_CIPHER_CTX_free(context);
    return ok;
}

int CryptProtectData(DATA_BLOB *pDataIn, const void *szDataDescr, void *pOptionalEntropy, void *pvReserved,
                     void *pPromptStruct, int dwFlags, DATA_BLOB *pDataOut)
{
    (void)szDataDescr; (void)pOptionalEntropy; (void)pvReserved; (void)pPromptStruct; (void)dwFlags;
    unsigned char key[KEY_SIZE];
    pDataOut->cbData = 0;
    pDataOut->pbData = NULL;
    if (!pDataIn || !user_key(key)) return fail();

    size_t total = HEADER_SIZE + pDataIn->cbData;
    unsigned char *output = malloc(total);
    if (!output) return fail();
    memcpy(output, Magic, sizeof(Magic));
    unsigned char *nonce = output + sizeof(Magic), *tag = nonce + NONCE_SIZE;
    if (RAND_bytes(nonce, NONCE_SIZE) != 1
        || !seal(key, 1, nonce, tag, pDataIn->pbData, (int)pDataIn->cbData, output + HEADER_SIZE)) {
        free(output);
        return fail();
    }
    pDataOut->cbData = (uint32_t)total;
    pDataOut->pbData = output;
    return 1;
}

int CryptUnprotectData(DATA_BLOB *pDataIn, void *ppszDataDescr, void *pOptionalEntropy, void *pvReserved,
                       void *pPromptStruct, int dwFlags, DATA_BLOB *pDataOut)
{
    (void)ppszDataDescr; (void)pOptionalEntropy; (void)pvReserved; (void)pPromptStruct; (void)dwFlags;
    unsigned char key[KEY_SIZE], tag[TAG_SIZE];
    pDataOut->cbData = 0;
    pDataOut->pbData = NULL;
    if (!pDataIn || pDataIn->cbData < HEADER_SIZE || memcmp(pDataIn->pbData, Magic, sizeof(Magic)) != 0
        || !user_key(key))
        return fail();

    int length = (int)(pDataIn->cbData - HEADER_SIZE);
    unsigned char *output = malloc(length > 0 ? length : 1);
    if (!output) return fail();
    const unsigned char *nonce = pDataIn->pbData + sizeof(Magic);
    memcpy(tag, nonce + NONCE_SIZE, TAG_SIZE);
    if (!seal(key, 0, nonce, tag, pDataIn->pbData + HEADER_SIZE, length, output)) {
        free(output);
        return fail();
    }
    pDataOut->cbData = (uint32_t)length;
    pDataOut->pbData = output;
    return 1;
}

void *LocalFree(void *hMem)
{
    free(hMem);
    return NULL;
}
