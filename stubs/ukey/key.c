/* Stand-in for the USB security key: storage, PIN and the key's cryptography (see key.h). */
#include "key.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <openssl/bn.h>
#include <openssl/core_names.h>
#include <openssl/ec.h>
#include <openssl/obj_mac.h>
#include <openssl/pem.h>
#include <openssl/rand.h>
#include <openssl/rsa.h>

static int key_path(const char *name, char *out, size_t size)
{
    const char *dir = getenv("GX_UKEY_DIR");
    if (!dir || !*dir) return 0;
    return snprintf(out, size, "%s/%s", dir, name) < (int)size;
}

int key_present(void)
{
    char path[4096];
    struct stat st;
    return key_path("sign.der", path, sizeof path) && stat(path, &st) == 0;
}

unsigned char *key_read(const char *name, long *len)
{
    char path[4096];
    FILE *f;
    unsigned char *data;
    if (!key_path(name, path, sizeof path) || !(f = fopen(path, "rb"))) return NULL;
    fseek(f, 0, SEEK_END);
    *len = ftell(f);
    fseek(f, 0, SEEK_SET);
    data = malloc(*len + 1);
    if (fread(data, 1, *len, f) != (size_t)*len) { free(data); data = NULL; }
    else data[*len] = 0;
    fclose(f);
    return data;
}

int key_write(const char *name, const unsigned char *data, long len)
{
    char path[4096];
    FILE *f;
    int ok;
    if (!key_present() || !key_path(name, path, sizeof path)) return 0;
    if (strncmp(name, "files/", 6) == 0) {
        char dir[4096];
        key_path("files", dir, sizeof dir);
        mkdir(dir, 0700);
    }
    if (!(f = fopen(path, "wb"))) return 0;
    ok = fwrite(data, 1, len, f) == (size_t)len;
    return fclose(f) == 0 && ok;
}

int key_file_name(const char *name, char *out, size_t size)
{
    if (!name || !*name || strchr(name, '/') || strstr(name, "..")) return 0;
    return snprintf(out, size, "files/%s", name) < (int)size;
}

int key_cert_matches(const unsigned char *cer, const char *which)
{
    char name[16];
    long len;
    unsigned char *der;
    int same;
    snprintf(name, sizeof name, "%s.der", which);
    if (!cer || !(der = key_read(name, &len))) return 0;
    same = memcmp(cer, der, len) == 0;
    free(der);
    return same;
}

EVP_PKEY *key_private(const char *which)
{
    char name[16];
    long len;
    unsigned char *pem;
    BIO *bio;
    EVP_PKEY *pkey;
    snprintf(name, sizeof name, "%s.key", which);
    if (!(pem = key_read(name, &len))) return NULL;
    bio = BIO_new_mem_buf(pem, (int)len);
    pkey = PEM_read_bio_PrivateKey(bio, NULL, NULL, NULL);
    BIO_free(bio);
    free(pem);
    return pkey;
}

X509 *key_x509(const unsigned char *der, long len)
{
    return der ? d2i_X509(NULL, &der, len) : NULL;
}

int key_pin_check(const char *pin, int *retries)
{
    long len;
    char *stored = (char *)key_read("pin", &len), *left = (char *)key_read("retries", &len), buf[16];
    int ok = -1, n = left ? atoi(left) : 0;
    if (stored && n > 0) {
        stored[strcspn(stored, "\r\n")] = 0;
        ok = pin && strcmp(pin, stored) == 0;
        n = ok ? KEY_MAX_RETRIES : n - 1;
        snprintf(buf, sizeof buf, "%d\n", n);
        key_write("retries", (unsigned char *)buf, (long)strlen(buf));
    }
    if (retries) *retries = n;
    free(stored);
    free(left);
    return ok;
}

int key_pin_set(const char *pin)
{
    return pin && *pin && key_write("pin", (const unsigned char *)pin, (long)strlen(pin));
}

/* ---- SM2 / SM3 (GM/T 0003, 0004) over the SM2 curve ---- */

int is_sm2(EVP_PKEY *pkey)
{
    char group[64];
    size_t len;
    if (EVP_PKEY_is_a(pkey, "SM2")) return 1;
    return EVP_PKEY_get_utf8_string_param(pkey, OSSL_PKEY_PARAM_GROUP_NAME, group, sizeof group, &len)
           && strcasecmp(group, "SM2") == 0;
}

int sm3(const unsigned char *a, size_t alen, const unsigned char *b, size_t blen, unsigned char out[32])
{
    EVP_MD_CTX *ctx = EVP_MD_CTX_new();
    int ok = EVP_DigestInit_ex(ctx, EVP_sm3(), NULL) && EVP_DigestUpdate(ctx, a, alen)
             && (!blen || EVP_DigestUpdate(ctx, b, blen)) && EVP_DigestFinal_ex(ctx, out, NULL);
    EVP_MD_CTX_free(ctx);
    return ok;
}

static const char *SM2_A = "FFFFFFFEFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF00000000FFFFFFFFFFFFFFFC";
static const char *SM2_B = "28E9FA9E9D9F5E344D5A9E4BCF6509A7F39789F515AB8F92DDBCBD414D940E93";
static const char *SM2_GX = "32C4AE2C1F1981195F9904466A39C9948FE30BBFF2660BE1715A4589334C74C7";
static const char *SM2_GY = "BC3736A2F4F6779C59BDCEE36B692153D0A9877CC62A474002DF32E52139F0A0";

static int hex_into(const char *hex, unsigned char *out)
{
    BIGNUM *bn = NULL;
    int ok = BN_hex2bn(&bn, hex) && BN_bn2binpad(bn, out, 32) == 32;
    BN_free(bn);
    return ok;
}

static int sm2_public(EVP_PKEY *pub, unsigned char point[65])
{
    size_t len = 0;
    return EVP_PKEY_get_octet_string_param(pub, OSSL_PKEY_PARAM_PUB_KEY, point, 65, &len) && len == 65;
}

int sm2_z(EVP_PKEY *pub, unsigned char z[32])
{
    unsigned char buf[2 + 16 + 6 * 32], point[65];
    memcpy(buf, "\x00\x80" "1234567812345678", 18);
    if (!sm2_public(pub, point) || !hex_into(SM2_A, buf + 18) || !hex_into(SM2_B, buf + 50)
        || !hex_into(SM2_GX, buf + 82) || !hex_into(SM2_GY, buf + 114)) return 0;
    memcpy(buf + 146, point + 1, 64);
    return sm3(buf, sizeof buf, NULL, 0, z);
}

int sm2_msg_digest(EVP_PKEY *pub, const unsigned char *msg, size_t len, unsigned char out[32])
{
    unsigned char z[32];
    return sm2_z(pub, z) && sm3(z, 32, msg, len, out);
}

static EC_POINT *sm2_point(EC_GROUP *g, EVP_PKEY *pub)
{
    unsigned char raw[65];
    EC_POINT *p = EC_POINT_new(g);
    if (!sm2_public(pub, raw) || !EC_POINT_oct2point(g, p, raw, 65, NULL)) { EC_POINT_free(p); return NULL; }
    return p;
}

static int sm2_sign(EVP_PKEY *key, const unsigned char e32[32], unsigned char sig[64])
{
    EC_GROUP *g = EC_GROUP_new_by_curve_name(NID_sm2);
    BN_CTX *bc = BN_CTX_new();
    BIGNUM *d = NULL, *e = BN_bin2bn(e32, 32, NULL), *k = BN_new(), *r = BN_new(), *s = BN_new(), *x = BN_new(), *t = BN_new();
    const BIGNUM *n = EC_GROUP_get0_order(g);
    EC_POINT *kg = EC_POINT_new(g);
    int ok = EVP_PKEY_get_bn_param(key, OSSL_PKEY_PARAM_PRIV_KEY, &d);
    while (ok) {
        ok = BN_priv_rand_range(k, n) && EC_POINT_mul(g, kg, k, NULL, NULL, bc)
             && EC_POINT_get_affine_coordinates(g, kg, x, NULL, bc) && BN_mod_add(r, e, x, n, bc);
        if (!ok || BN_is_zero(r)) continue;
        BN_add(t, r, k);
        if (BN_cmp(t, n) == 0) continue;
        /* s = (1 + d)^-1 * (k - r*d) mod n */
        ok = BN_one(t) && BN_mod_add(t, t, d, n, bc) && BN_mod_inverse(t, t, n, bc)
             && BN_mod_mul(s, r, d, n, bc) && BN_mod_sub(s, k, s, n, bc) && BN_mod_mul(s, s, t, n, bc);
        if (ok && !BN_is_zero(s)) break;
    }
    ok = ok && BN_bn2binpad(r, sig, 32) == 32 && BN_bn2binpad(s, sig + 32, 32) == 32;
    BN_clear_free(d); BN_free(e); BN_clear_free(k); BN_free(r); BN_free(s); BN_free(x); BN_free(t);
    EC_POINT_free(kg); EC_GROUP_free(g); BN_CTX_free(bc);
    return ok;
}

static int sm2_verify(EVP_PKEY *pub, const unsigned char e32[32], const unsigned char sig[64])
{
    EC_GROUP *g = EC_GROUP_new_by_curve_name(NID_sm2);
    BN_CTX *bc = BN_CTX_new();
    BIGNUM *e = BN_bin2bn(e32, 32, NULL), *r = BN_bin2bn(sig, 32, NULL), *s = BN_bin2bn(sig + 32, 32, NULL), *t = BN_new(), *x = BN_new();
    const BIGNUM *n = EC_GROUP_get0_order(g);
    EC_POINT *p = sm2_point(g, pub), *q = EC_POINT_new(g);
    int ok = p && !BN_is_zero(r) && !BN_is_zero(s) && BN_cmp(r, n) < 0 && BN_cmp(s, n) < 0
             && BN_mod_add(t, r, s, n, bc) && !BN_is_zero(t)
             && EC_POINT_mul(g, q, s, p, t, bc) && EC_POINT_get_affine_coordinates(g, q, x, NULL, bc)
             && BN_mod_add(t, e, x, n, bc) && BN_cmp(t, r) == 0;
    BN_free(e); BN_free(r); BN_free(s); BN_free(t); BN_free(x);
    EC_POINT_free(p); EC_POINT_free(q); EC_GROUP_free(g); BN_CTX_free(bc);
    return ok;
}

/* KDF(x2||y2) xor data, and C3 = SM3(x2||M||y2); plain is the message in both directions */
static int sm2_stream(const unsigned char xy[64], unsigned char *data, size_t len)
{
    unsigned char buf[68], block[32];
    uint32_t ct = 1;
    size_t i;
    memcpy(buf, xy, 64);
    for (i = 0; i < len; i++) {
        if (i % 32 == 0) {
            buf[64] = ct >> 24; buf[65] = ct >> 16; buf[66] = ct >> 8; buf[67] = ct; ct++;
            if (!sm3(buf, 68, NULL, 0, block)) return 0;
        }
        data[i] ^= block[i % 32];
    }
    return 1;
}

static int sm2_c3(const unsigned char xy[64], const unsigned char *m, size_t len, unsigned char c3[32])
{
    EVP_MD_CTX *ctx = EVP_MD_CTX_new();
    int ok = EVP_DigestInit_ex(ctx, EVP_sm3(), NULL) && EVP_DigestUpdate(ctx, xy, 32)
             && EVP_DigestUpdate(ctx, m, len) && EVP_DigestUpdate(ctx, xy + 32, 32) && EVP_DigestFinal_ex(ctx, c3, NULL);
    EVP_MD_CTX_free(ctx);
    return ok;
}

static int point_xy(EC_GROUP *g, EC_POINT *p, unsigned char out[64], BN_CTX *bc)
{
    unsigned char raw[65];
    int ok = EC_POINT_point2oct(g, p, POINT_CONVERSION_UNCOMPRESSED, raw, 65, bc) == 65;
    memcpy(out, raw + 1, 64);
    return ok;
}

/* ciphertext: C1 (x||y, 64 bytes) || C3 (32) || C2, as LocalWebSocketService's SMToolClass lays it out */
static int sm2_encrypt(EVP_PKEY *pub, const unsigned char *in, size_t inlen, unsigned char *out, size_t *outlen)
{
    EC_GROUP *g = EC_GROUP_new_by_curve_name(NID_sm2);
    BN_CTX *bc = BN_CTX_new();
    BIGNUM *k = BN_new();
    EC_POINT *p = sm2_point(g, pub), *c1 = EC_POINT_new(g), *kp = EC_POINT_new(g);
    unsigned char xy[64];
    int ok = p && *outlen >= inlen + 96 && BN_priv_rand_range(k, EC_GROUP_get0_order(g)) && !BN_is_zero(k)
             && EC_POINT_mul(g, c1, k, NULL, NULL, bc) && EC_POINT_mul(g, kp, NULL, p, k, bc)
             && point_xy(g, c1, out, bc) && point_xy(g, kp, xy, bc) && sm2_c3(xy, in, inlen, out + 64);
    if (ok) {
        memcpy(out + 96, in, inlen);
        ok = sm2_stream(xy, out + 96, inlen);
        *outlen = inlen + 96;
    }
    BN_clear_free(k); EC_POINT_free(p); EC_POINT_free(c1); EC_POINT_free(kp); EC_GROUP_free(g); BN_CTX_free(bc);
    return ok;
}

static int sm2_decrypt(EVP_PKEY *key, const unsigned char *in, size_t inlen, unsigned char *out, size_t *outlen)
{
    EC_GROUP *g = EC_GROUP_new_by_curve_name(NID_sm2);
    BN_CTX *bc = BN_CTX_new();
    BIGNUM *d = NULL;
    EC_POINT *c1 = EC_POINT_new(g), *dc = EC_POINT_new(g);
    unsigned char raw[65], xy[64], c3[32];
    int ok;
    raw[0] = 4;
    if (inlen >= 96) memcpy(raw + 1, in, 64);
    ok = inlen >= 96 && *outlen >= inlen - 96 && EVP_PKEY_get_bn_param(key, OSSL_PKEY_PARAM_PRIV_KEY, &d)
         && EC_POINT_oct2point(g, c1, raw, 65, bc) && EC_POINT_mul(g, dc, NULL, c1, d, bc) && point_xy(g, dc, xy, bc);
    if (ok) {
        memcpy(out, in + 96, inlen - 96);
        ok = sm2_stream(xy, out, inlen - 96) && sm2_c3(xy, out, inlen - 96, c3) && CRYPTO_memcmp(c3, in + 64, 32) == 0;
        *outlen = inlen - 96;
    }
    BN_clear_free(d); EC_POINT_free(c1); EC_POINT_free(dc); EC_GROUP_free(g); BN_CTX_free(bc);
    return ok;
}

/* ---- RSA, and the dispatch by key type ---- */

static const EVP_MD *md_for_length(size_t len)
{
    switch (len) {
    case 16: return EVP_md5();
    case 20: return EVP_sha1();
    case 32: return EVP_sha256();
    case 48: return EVP_sha384();
    case 64: return EVP_sha512();
    default: return NULL;
    }
}

int sign_digest(EVP_PKEY *key, const unsigned char *dg, size_t dglen, unsigned char *sig, size_t *siglen)
{
    EVP_PKEY_CTX *ctx;
    int ok;
    if (is_sm2(key)) {
        if (dglen != 32 || *siglen < 64 || !sm2_sign(key, dg, sig)) return 0;
        *siglen = 64;
        return 1;
    }
    if (!md_for_length(dglen)) return 0;
    ctx = EVP_PKEY_CTX_new(key, NULL);
    ok = EVP_PKEY_sign_init(ctx) > 0 && EVP_PKEY_CTX_set_rsa_padding(ctx, RSA_PKCS1_PADDING) > 0
         && EVP_PKEY_CTX_set_signature_md(ctx, md_for_length(dglen)) > 0 && EVP_PKEY_sign(ctx, sig, siglen, dg, dglen) > 0;
    EVP_PKEY_CTX_free(ctx);
    return ok;
}

int verify_digest(EVP_PKEY *pub, const unsigned char *dg, size_t dglen, const unsigned char *sig, size_t siglen)
{
    EVP_PKEY_CTX *ctx;
    int ok;
    if (is_sm2(pub)) return dglen == 32 && siglen == 64 && sm2_verify(pub, dg, sig);
    if (!md_for_length(dglen)) return 0;
    ctx = EVP_PKEY_CTX_new(pub, NULL);
    ok = EVP_PKEY_verify_init(ctx) > 0 && EVP_PKEY_CTX_set_rsa_padding(ctx, RSA_PKCS1_PADDING) > 0
         && EVP_PKEY_CTX_set_signature_md(ctx, md_for_length(dglen)) > 0 && EVP_PKEY_verify(ctx, sig, siglen, dg, dglen) == 1;
    EVP_PKEY_CTX_free(ctx);
    return ok;
}

int pk_encrypt(EVP_PKEY *pub, const unsigned char *in, size_t inlen, unsigned char *out, size_t *outlen)
{
    EVP_PKEY_CTX *ctx;
    size_t need = 0;
    int ok;
    if (is_sm2(pub)) return sm2_encrypt(pub, in, inlen, out, outlen);
    ctx = EVP_PKEY_CTX_new(pub, NULL);
    ok = EVP_PKEY_encrypt_init(ctx) > 0 && EVP_PKEY_CTX_set_rsa_padding(ctx, RSA_PKCS1_PADDING) > 0
         && EVP_PKEY_encrypt(ctx, NULL, &need, in, inlen) > 0 && need <= *outlen
         && EVP_PKEY_encrypt(ctx, out, outlen, in, inlen) > 0;
    EVP_PKEY_CTX_free(ctx);
    return ok;
}

int pk_decrypt(EVP_PKEY *key, const unsigned char *in, size_t inlen, unsigned char *out, size_t *outlen)
{
    EVP_PKEY_CTX *ctx;
    unsigned char buf[1024];
    size_t len = sizeof buf;
    int ok;
    if (is_sm2(key)) return sm2_decrypt(key, in, inlen, out, outlen);
    ctx = EVP_PKEY_CTX_new(key, NULL);
    ok = EVP_PKEY_decrypt_init(ctx) > 0 && EVP_PKEY_CTX_set_rsa_padding(ctx, RSA_PKCS1_PADDING) > 0
         && EVP_PKEY_decrypt(ctx, buf, &len, in, inlen) > 0 && len <= *outlen;
    if (ok) { memcpy(out, buf, len); *outlen = len; }
    EVP_PKEY_CTX_free(ctx);
    return ok;
}
