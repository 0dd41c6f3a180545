/* Stand-in for ReadKeyDll.dll, the USB key's driver (see key.h): the functions Gallera.Licence's
 * CardApi calls. Nonzero is success for ListHW, Connect, GetSerialID, ReadCert, VerifyUserPincode,
 * the file calls, Compute*Signature and Disconnect; GetDllHmodule answers 0; VerifySM2* answer 1 when valid. */
#include "key.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

#define CONTAINER "GXUKEY-CONTAINER"

typedef struct { int pin_ok; } device;

static unsigned int last_error;
static char last_detail[256] = "";

static int fail(unsigned int code, const char *detail)
{
    last_error = code;
    snprintf(last_detail, sizeof last_detail, "%s", detail);
    return 0;
}

static int ok(void)
{
    last_error = 0;
    last_detail[0] = 0;
    return 1;
}

unsigned int QueryLastError(void) { return last_error; }

/* Mono frees a returned string with free(), so it gets its own copy */
char *QueryLastErrorDetail(void) { return strdup(last_detail); }

int GetDllHmodule(void) { return 0; }

int ListHW(char *name)
{
    if (!key_present()) return fail(0x0A000023, "未找到UKEY设备");
    strcpy(name, "GXUKEY0");
    return ok();
}

int ConnectDevAndBeginTransaction(const char *name, device **handle)
{
    if (!key_present() || !name || strcmp(name, "GXUKEY0") != 0) return fail(0x0A000023, "未找到UKEY设备");
    *handle = calloc(1, sizeof(device));
    return ok();
}

int DisconnectDevAndRelease(device *handle)
{
    if (!handle) return fail(0x0A000005, "设备句柄无效");
    free(handle);
    return ok();
}

int GetSerialID(device *handle, char *serial)
{
    long len;
    char *s = handle ? (char *)key_read("serial", &len) : NULL;
    if (!s) return fail(0x0A000001, "读取UKEY序列号失败");
    s[strcspn(s, "\r\n")] = 0;
    strcpy(serial, s);
    free(s);
    return ok();
}

int ReadCertFromUKey(device *handle, char *container, unsigned char *cert, uint32_t *len)
{
    long n;
    unsigned char *der = handle ? key_read("sign.der", &n) : NULL;
    if (!der) return fail(0x0A00001B, "读取UKEY证书失败");
    if ((uint32_t)n > *len) { free(der); return fail(0x0A000010, "证书缓冲区不足"); }
    memcpy(cert, der, n);
    *len = (uint32_t)n;
    strcpy(container, CONTAINER);
    free(der);
    return ok();
}

int VerifyUserPincode(device *handle, const char *pin, uint32_t *retries)
{
    int left = 0, r = handle ? key_pin_check(pin, &left) : -1;
    *retries = left < 0 ? 0 : (uint32_t)left;
    if (r == 1) { handle->pin_ok = 1; return ok(); }
    return fail(r == 0 ? 0x0A000024 : 0x0A000025, r == 0 ? "UKEY密码错误" : "UKEY已锁定");
}

static int compute_signature(device *handle, const char *container, const unsigned char *hash, size_t hashlen,
                             unsigned char *sig, uint32_t *siglen, int want_sm2)
{
    EVP_PKEY *key;
    size_t len = *siglen;
    int r;
    if (!handle || !handle->pin_ok) return fail(0x0A000026, "UKEY未验证密码");
    if (!container || strcmp(container, CONTAINER) != 0) return fail(0x0A00001A, "密钥容器不存在");
    if (!(key = key_private("sign"))) return fail(0x0A00001B, "读取UKEY私钥失败");
    r = is_sm2(key) == want_sm2 && sign_digest(key, hash, hashlen, sig, &len);
    EVP_PKEY_free(key);
    if (!r) return fail(0x0A000011, "签名失败");
    *siglen = (uint32_t)len;
    return ok();
}

/* the hash has no length argument: an RSA hash here is SHA-1 (20 bytes), an SM2 one 32 bytes */
int ComputeRSASignature(device *handle, const char *container, const unsigned char *hash, unsigned char *sig, uint32_t *siglen)
{
    return compute_signature(handle, container, hash, 20, sig, siglen, 0);
}

int ComputeSM2Signature(device *handle, const char *container, const unsigned char *hash, unsigned char *sig, uint32_t *siglen)
{
    return compute_signature(handle, container, hash, 32, sig, siglen, 1);
}

static int file_size(device *handle, const char *name, uint32_t *len, unsigned char **data)
{
    char path[512];
    long n;
    if (!handle || !key_file_name(name, path, sizeof path) || !(*data = key_read(path, &n)))
        return fail(0x0A00001C, "UKEY文件不存在");
    *len = (uint32_t)n;
    return ok();
}

int GetFileSizeFromUKey(device *handle, const char *name, uint32_t *len)
{
    unsigned char *data = NULL;
    int r = file_size(handle, name, len, &data);
    free(data);
    return r;
}

int ReadFileFromUKey(device *handle, const char *name, unsigned char *out, uint32_t *len)
{
    unsigned char *data = NULL;
    uint32_t n;
    if (!file_size(handle, name, &n, &data)) return 0;
    if (n > *len) { free(data); return fail(0x0A000010, "缓冲区不足"); }
    memcpy(out, data, n);
    *len = n;
    free(data);
    return ok();
}

/* The whole picture is written, whatever length comes in (callers pass 0); the password is not checked. */
int GetPicfromKey(unsigned char *buf, uint32_t *len, const char *password)
{
    long n;
    unsigned char *pic = key_read("seal.png", &n);
    (void)password;
    if (!pic) { *len = 0; return fail(0x0A00001C, "UKEY中没有印章图片"); }
    memcpy(buf, pic, n);
    *len = (uint32_t)n;
    free(pic);
    return ok();
}

/* ---- SM3 and SM2 verification ---- */

static EVP_PKEY *cert_key(const unsigned char *cert, int len)
{
    X509 *x = key_x509(cert, len);
    EVP_PKEY *k = x ? X509_get_pubkey(x) : NULL;
    X509_free(x);
    return k;
}

int ComputeSM3_Z(const unsigned char *cert, int certlen, unsigned char *hash)
{
    EVP_PKEY *k = cert_key(cert, certlen);
    int r = k && sm2_z(k, hash);
    EVP_PKEY_free(k);
    return r ? 0 : -1;
}

int ComputeSM3(const unsigned char *cert, int certlen, const unsigned char *text, int textlen, unsigned char *hash)
{
    EVP_PKEY *k = cert_key(cert, certlen);
    int r = k && sm2_msg_digest(k, text, textlen, hash);
    EVP_PKEY_free(k);
    return r ? 0 : -1;
}

static EVP_MD_CTX *sm3_ctx;

void SM3_Start(void)
{
    if (!sm3_ctx) sm3_ctx = EVP_MD_CTX_new();
    EVP_DigestInit_ex(sm3_ctx, EVP_sm3(), NULL);
}

void SM3_Update(const unsigned char *input, int len) { EVP_DigestUpdate(sm3_ctx, input, len); }

void SM3_Finish(unsigned char *hash) { EVP_DigestFinal_ex(sm3_ctx, hash, NULL); }

int VerifySM2SigWithSM3(const unsigned char *sig, const unsigned char *sm3hash, const unsigned char *cert, int certlen)
{
    EVP_PKEY *k = cert_key(cert, certlen);
    int r = k && is_sm2(k) && verify_digest(k, sm3hash, 32, sig, 64);
    EVP_PKEY_free(k);
    return r ? 1 : 0;
}

int VerifySM2Signature(const unsigned char *sig, const unsigned char *text, int textlen, const unsigned char *cert, int certlen)
{
    unsigned char e[32];
    EVP_PKEY *k = cert_key(cert, certlen);
    int r = k && is_sm2(k) && sm2_msg_digest(k, text, textlen, e) && verify_digest(k, e, 32, sig, 64);
    EVP_PKEY_free(k);
    return r ? 1 : 0;
}
