/* STAND-IN for the FIDO helper DLL (ValvavanFidoAdLogonFidoNative) and the security key behind it, over OpenSSL
 * libcrypto. The "security key" is the P-256 PEM file named by FIDO_STUB_KEY; FIDO_STUB_PIN, when set, is its PIN.
 * credId = SHA-256(uncompressed public point); authData = SHA-256(rpId) | flags 0x05 (UP, UV) | 4-byte counter;
 * sig = ES256 (DER) over authData | clientDataHash; hmac-secret = HMAC-SHA256(private scalar, SHA-256(rpId)). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/core_names.h>
#include <openssl/evp.h>
#include <openssl/hmac.h>
#include <openssl/pem.h>
#include <openssl/sha.h>

#define ERR_BUFFER_TOO_SMALL -12
#define ERR_NO_CREDENTIALS 46
#define ERR_NOT_ALLOWED 48
#define ERR_PIN_INVALID 49
#define ERR_PIN_REQUIRED 54
#define ERR_KEY_FAILURE 1

static unsigned int counter;

static int assert_with(EVP_PKEY *key, const char *rpId, const unsigned char **credIds, const size_t *credIdLens,
                       size_t nCred, const unsigned char *clientDataHash, unsigned char *credOut, size_t *credLen,
                       unsigned char *authOut, size_t *authLen, unsigned char *sigOut, size_t *sigLen,
                       unsigned char *hmacOut, size_t *hmacLen)
{
    unsigned char point[65], cred[32], auth[37], signedData[37 + 32], sig[80], scalar[32], hmac[32];
    size_t pointLen = 0, sigNeed = sizeof sig;
    unsigned int hmacOutLen = 0;
    BIGNUM *priv = NULL;
    EVP_MD_CTX *md = NULL;
    int rc = ERR_KEY_FAILURE, found = nCred == 0;

    if (!EVP_PKEY_get_octet_string_param(key, OSSL_PKEY_PARAM_ENCODED_PUBLIC_KEY, point, sizeof point, &pointLen) ||
        !EVP_PKEY_get_bn_param(key, OSSL_PKEY_PARAM_PRIV_KEY, &priv) || BN_bn2binpad(priv, scalar, 32) != 32)
        goto done;
    SHA256(point, pointLen, cred);
    for (size_t i = 0; i < nCred && !found; i++)
        found = credIdLens[i] == sizeof cred && memcmp(credIds[i], cred, sizeof cred) == 0;
    if (!found) { rc = ERR_NO_CREDENTIALS; goto done; }

    SHA256((const unsigned char *)rpId, strlen(rpId), auth);
    counter++;
    auth[32] = 0x05;
    auth[33] = counter >> 24; auth[34] = counter >> 16; auth[35] = counter >> 8; auth[36] = counter;
    memcpy(signedData, auth, sizeof auth);
    memcpy(signedData + sizeof auth, clientDataHash, 32);
    if (!(md = EVP_MD_CTX_new()) || EVP_DigestSignInit(md, NULL, EVP_sha256(), NULL, key) != 1 ||
        EVP_DigestSign(md, sig, &sigNeed, signedData, sizeof signedData) != 1 ||
        !HMAC(EVP_sha256(), scalar, sizeof scalar, auth, 32, hmac, &hmacOutLen))
        goto done;

    if (*credLen < sizeof cred || *authLen < sizeof auth || *sigLen < sigNeed || *hmacLen < sizeof hmac)
        rc = ERR_BUFFER_TOO_SMALL;
    else
    {
        memcpy(credOut, cred, sizeof cred);
        memcpy(authOut, auth, sizeof auth);
        memcpy(sigOut, sig, sigNeed);
        memcpy(hmacOut, hmac, sizeof hmac);
        rc = 0;
    }
    *credLen = sizeof cred; *authLen = sizeof auth; *sigLen = sigNeed; *hmacLen = sizeof hmac;
done:
    OPENSSL_cleanse(scalar, sizeof scalar);
    BN_clear_free(priv);
    EVP_MD_CTX_free(md);
    return rc;
}

int prov_assert_hmac_multi(const char *rpId, const unsigned char **credIds, const size_t *credIdLens, size_t nCred,
                           const unsigned char *clientDataHash, const char *pin, unsigned char *credOut, size_t *credLen,
                           unsigned char *authOut, size_t *authLen, unsigned char *sigOut, size_t *sigLen,
                           unsigned char *hmacOut, size_t *hmacLen)
{
    const char *keyPath = getenv("FIDO_STUB_KEY"), *keyPin = getenv("FIDO_STUB_PIN");
    FILE *f = keyPath ? fopen(keyPath, "r") : NULL;
    EVP_PKEY *key = f ? PEM_read_PrivateKey(f, NULL, NULL, NULL) : NULL;
    int rc;

    if (f) fclose(f);
    if (!key) return ERR_NOT_ALLOWED;
    if (keyPin && !pin) rc = ERR_PIN_REQUIRED;
    else if (keyPin && strcmp(pin, keyPin) != 0) rc = ERR_PIN_INVALID;
    else rc = assert_with(key, rpId, credIds, credIdLens, nCred, clientDataHash, credOut, credLen, authOut, authLen,
                          sigOut, sigLen, hmacOut, hmacLen);
    EVP_PKEY_free(key);
    return rc;
}

const char *prov_strerr(int err)
{
    switch (err)
    {
    case 0: return "success";
    case ERR_BUFFER_TOO_SMALL: return "buffer too small";
    case ERR_KEY_FAILURE: return "the security key failed";
    case ERR_NO_CREDENTIALS: return "no credentials";
    case ERR_NOT_ALLOWED: return "operation denied (no security key)";
    case ERR_PIN_INVALID: return "PIN invalid";
    case ERR_PIN_REQUIRED: return "PIN required";
    default: return "unknown error";
    }
}
