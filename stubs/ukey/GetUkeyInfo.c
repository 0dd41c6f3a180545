/* Stand-in for GetUkeyInfo.dll, the key middleware LocalWebSocketService calls (see key.h).
 * 0 is success, 10017 a wrong PIN; the GX_VerifyUkey* calls answer a BOOL. Each call names its
 * key by one of its certificates (DER). The key grants no product: GX_GetProducts answers none. */
#include "key.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

#define GX_OK 0
#define GX_NO_KEY 10001
#define GX_NO_CERT 10002
#define GX_BUFFER 10003
#define GX_NO_FILE 10004
#define GX_CRYPTO 10005
#define GX_WRITE 10006
#define GX_PIN_WRONG 10017
#define GX_PIN_LOCKED 10018
#define SLOT 2048

static int on_key(const unsigned char *cer)
{
    if (!key_present()) return GX_NO_KEY;
    return key_cert_matches(cer, "sign") || key_cert_matches(cer, "enc") ? GX_OK : GX_NO_CERT;
}

static int pin_error(const char *pin)
{
    int r = key_pin_check(pin, NULL);
    return r == 1 ? GX_OK : r == 0 ? GX_PIN_WRONG : GX_PIN_LOCKED;
}

static int enum_into(const char *which, unsigned char *out, int *len)
{
    char name[16];
    long n;
    unsigned char *der;
    snprintf(name, sizeof name, "%s.der", which);
    if (!(der = key_read(name, &n))) { *len = 0; return GX_OK; }
    if (n > SLOT || *len < SLOT) { free(der); return GX_BUFFER; }
    memset(out, 0, SLOT);
    memcpy(out, der, n);
    *len = SLOT;
    free(der);
    return GX_OK;
}

int GX_EnumALL(unsigned char *signcers, int *signlen, unsigned char *enccers, int *enclen, int *count)
{
    int r;
    *count = 0;
    if (!key_present()) { *signlen = *enclen = 0; return GX_NO_KEY; }
    if ((r = enum_into("sign", signcers, signlen)) || (r = enum_into("enc", enccers, enclen))) return r;
    *count = 1;
    return GX_OK;
}

int GX_Enum(unsigned char *cers, int *cerlen, int *count)
{
    *count = key_present();
    return *count ? enum_into("sign", cers, cerlen) : GX_NO_KEY;
}

int GX_EnumEncrypt(unsigned char *cers, int *cerlen, int *count)
{
    *count = key_present();
    return *count ? enum_into("enc", cers, cerlen) : GX_NO_KEY;
}

int GX_VerifyUkey(const unsigned char *cer, const char *pin)
{
    return key_cert_matches(cer, "sign") && key_pin_check(pin, NULL) == 1;
}

int GX_VerifyUkeyEncrypt(const unsigned char *cer, const char *pin)
{
    return key_cert_matches(cer, "enc") && key_pin_check(pin, NULL) == 1;
}

int GX_ChangePin(const unsigned char *cer, const char *oldpin, const char *newpin, int *retries)
{
    int r = on_key(cer), left = 0, check;
    if (r) return r;
    check = key_pin_check(oldpin, &left);
    *retries = left;
    if (check != 1) return check == 0 ? GX_PIN_WRONG : GX_PIN_LOCKED;
    return key_pin_set(newpin) ? GX_OK : GX_WRITE;
}

int GX_GetUkeySerialID(const unsigned char *cer, char *serial)
{
    long n;
    char *s;
    int r = on_key(cer);
    if (r) return r;
    if (!(s = (char *)key_read("serial", &n))) return GX_NO_FILE;
    s[strcspn(s, "\r\n")] = 0;
    strcpy(serial, s);
    free(s);
    return GX_OK;
}

int GX_GetProducts(const unsigned char *cer, char *products)
{
    int r = on_key(cer);
    if (!r) products[0] = 0;
    return r;
}

int GX_Sign(const unsigned char *cer, const char *pin, const unsigned char *hash, int hashlen, unsigned char *sig, int *siglen)
{
    EVP_PKEY *key;
    size_t len = *siglen;
    int r;
    if (!key_cert_matches(cer, "sign")) return key_present() ? GX_NO_CERT : GX_NO_KEY;
    if ((r = pin_error(pin))) return r;
    if (!(key = key_private("sign"))) return GX_CRYPTO;
    r = sign_digest(key, hash, hashlen, sig, &len) ? GX_OK : GX_CRYPTO;
    EVP_PKEY_free(key);
    if (!r) *siglen = (int)len;
    return r;
}

int GX_Encrypt(const unsigned char *cer, const unsigned char *data, uint32_t len, unsigned char *out, uint32_t *outlen)
{
    long n;
    unsigned char *der;
    X509 *x;
    EVP_PKEY *pub;
    size_t olen = *outlen;
    int r;
    if (!key_cert_matches(cer, "enc")) return key_present() ? GX_NO_CERT : GX_NO_KEY;
    der = key_read("enc.der", &n);
    x = key_x509(der, n);
    pub = X509_get_pubkey(x);
    r = pk_encrypt(pub, data, len, out, &olen) ? GX_OK : GX_CRYPTO;
    if (!r) *outlen = (uint32_t)olen;
    EVP_PKEY_free(pub);
    X509_free(x);
    free(der);
    return r;
}

static int decrypt_with_enc_key(const unsigned char *data, size_t len, unsigned char *out, size_t *outlen)
{
    EVP_PKEY *key = key_private("enc");
    int r = key && pk_decrypt(key, data, len, out, outlen);
    EVP_PKEY_free(key);
    return r;
}

int GX_Decrypt(const unsigned char *cer, const unsigned char *data, uint32_t len, const char *pin, unsigned char *out, uint32_t *outlen)
{
    size_t olen = *outlen;
    int r;
    if (!key_cert_matches(cer, "enc")) return key_present() ? GX_NO_CERT : GX_NO_KEY;
    if ((r = pin_error(pin))) return r;
    if (!decrypt_with_enc_key(data, len, out, &olen)) return GX_CRYPTO;
    *outlen = (uint32_t)olen;
    return GX_OK;
}

/* ---- files, picture, symmetric keys and e-seal data ---- */

static int read_into(const char *name, unsigned char *out, int *len)
{
    long n;
    unsigned char *data = key_read(name, &n);
    if (!data) return GX_NO_FILE;
    if (n > *len) { free(data); return GX_BUFFER; }
    memcpy(out, data, n);
    *len = (int)n;
    free(data);
    return GX_OK;
}

int GX_RedNumAuth(const unsigned char *cer, const char *filename, unsigned char *data, int *len)
{
    char path[512];
    int r = on_key(cer);
    if (r) return r;
    return key_file_name(filename, path, sizeof path) ? read_into(path, data, len) : GX_NO_FILE;
}

int GX_WriNumAuth(const unsigned char *cer, const char *filename, const unsigned char *data, int len)
{
    char path[512];
    int r = on_key(cer);
    if (r) return r;
    return key_file_name(filename, path, sizeof path) && key_write(path, data, len) ? GX_OK : GX_WRITE;
}

int GX_GetPic(const unsigned char *cer, unsigned char *pic, int *len)
{
    int r = on_key(cer);
    return r ? r : read_into("seal.png", pic, len);
}

int GX_WriPicAuth(const unsigned char *cer, const char *sealId, const char *sealName, const char *compName,
                  const char *makerName, int width, int height, const unsigned char *pic, uint32_t piclen)
{
    char info[2048];
    int r = on_key(cer), n;
    if (r) return r;
    n = snprintf(info, sizeof info, "id=%s\nname=%s\ncompany=%s\nmaker=%s\nwidth=%d\nheight=%d\n",
                 sealId ? sealId : "", sealName ? sealName : "", compName ? compName : "", makerName ? makerName : "", width, height);
    return piclen && key_write("seal.png", pic, piclen) && key_write("seal.info", (unsigned char *)info, n) ? GX_OK : GX_WRITE;
}

/* the key comes encrypted with the key's encryption certificate and is kept decrypted on the key */
int GX_ImportSymmKey(const unsigned char *cer, int index, const unsigned char *enckey, int len)
{
    unsigned char plain[1024];
    size_t plen = sizeof plain;
    char name[32];
    int r = on_key(cer);
    if (r) return r;
    if (!decrypt_with_enc_key(enckey, len, plain, &plen)) return GX_CRYPTO;
    snprintf(name, sizeof name, "symkey.%d", index);
    return key_write(name, plain, (long)plen) ? GX_OK : GX_WRITE;
}

int GX_WriteESealData(const unsigned char *cer, const unsigned char *data, int len)
{
    int r = on_key(cer);
    return r ? r : key_write("eseal.dat", data, len) ? GX_OK : GX_WRITE;
}

/* algid 1025 is SM4-ECB; a PKCS#7 padding, where there is one, is taken off */
int GX_ReadESealData(const unsigned char *cer, int index, int algid, unsigned char *out, int *outlen)
{
    char name[32];
    long klen, dlen;
    unsigned char *key, *data;
    int r = on_key(cer), n = 0, fin = 0, pad;
    EVP_CIPHER_CTX *ctx;
    if (r) return r;
    if (algid != 1025) return GX_CRYPTO;
    snprintf(name, sizeof name, "symkey.%d", index);
    key = key_read(name, &klen);
    data = key_read("eseal.dat", &dlen);
    if (!key || !data || klen != 16 || dlen % 16) { free(key); free(data); return key && data ? GX_CRYPTO : GX_NO_FILE; }
    if (dlen > *outlen) { free(key); free(data); return GX_BUFFER; }
    ctx = EVP_CIPHER_CTX_new();
    r = EVP_DecryptInit_ex(ctx, EVP_sm4_ecb(), NULL, key, NULL) && EVP_CIPHER_CTX_set_padding(ctx, 0)
        && EVP_DecryptUpdate(ctx, out, &n, data, (int)dlen) && EVP_DecryptFinal_ex(ctx, out + n, &fin);
    EVP_CIPHER_CTX_free(ctx);
    free(key);
    free(data);
    if (!r) return GX_CRYPTO;
    n += fin;
    pad = n ? out[n - 1] : 0;
    if (pad >= 1 && pad <= 16 && pad <= n) {
        int i, same = 1;
        for (i = 1; i <= pad; i++) same &= out[n - i] == pad;
        if (same) n -= pad;
    }
    *outlen = n;
    return GX_OK;
}
