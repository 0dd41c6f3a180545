/* Stand-in for PdfSign.dll (see key.h): the seal package and the product list. The package is a
 * DER SEQUENCE of GetSealHash's inputs; the digest the maker signs is SM3(Z||package) for an SM2
 * maker certificate, SHA-256(package) otherwise; GetSealData makes SEQUENCE { package, signature }.
 * The key grants no product: GetProducts answers none. 0 is success. */
#include "key.h"
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <openssl/asn1.h>
#include <openssl/sha.h>

enum { F_MAKER, F_USER, F_PIC, F_W, F_H, F_TYPE, F_PROP, F_VER, F_NAME, F_ESID, F_HID, F_HVID, F_START, F_END, F_CREATE, F_COUNT };

static void add_bytes(STACK_OF(ASN1_TYPE) *sk, int type, const void *data, int len)
{
    ASN1_STRING *s = ASN1_STRING_type_new(type);
    ASN1_TYPE *t = ASN1_TYPE_new();
    ASN1_STRING_set(s, data, len);
    ASN1_TYPE_set(t, type, s);
    sk_ASN1_TYPE_push(sk, t);
}

static void add_int(STACK_OF(ASN1_TYPE) *sk, long v)
{
    ASN1_INTEGER *i = ASN1_INTEGER_new();
    ASN1_TYPE *t = ASN1_TYPE_new();
    ASN1_INTEGER_set(i, v);
    ASN1_TYPE_set(t, V_ASN1_INTEGER, i);
    sk_ASN1_TYPE_push(sk, t);
}

static void add_text(STACK_OF(ASN1_TYPE) *sk, const char *s)
{
    add_bytes(sk, V_ASN1_UTF8STRING, s ? s : "", s ? (int)strlen(s) : 0);
}

static int put(STACK_OF(ASN1_TYPE) *sk, unsigned char *out, int *outlen)
{
    unsigned char *der = NULL;
    int n = i2d_ASN1_SEQUENCE_ANY(sk, &der);
    int r = n > 0 && n <= *outlen;
    if (r) { memcpy(out, der, n); *outlen = n; }
    OPENSSL_free(der);
    sk_ASN1_TYPE_pop_free(sk, ASN1_TYPE_free);
    return r ? 0 : -2;
}

static EVP_PKEY *der_key(const unsigned char *der, long len)
{
    X509 *x = key_x509(der, len);
    EVP_PKEY *k = x ? X509_get_pubkey(x) : NULL;
    X509_free(x);
    return k;
}

static int package_digest(EVP_PKEY *maker, const unsigned char *pkg, int len, unsigned char out[32])
{
    return is_sm2(maker) ? sm2_msg_digest(maker, pkg, len, out) : SHA256(pkg, len, out) != NULL;
}

int GetSealHash(const unsigned char *makerCert, int makerLen, const unsigned char *userCert, int userLen,
                unsigned char *out, int *outlen, unsigned char *digest, unsigned int *dgstlen,
                const unsigned char *pic, int piclen, int picw, int pich, const char *pictype, int propType,
                int headerVersion, const char *infoName, const char *esId, const char *headerId,
                const char *headerVid, const char *start, const char *end)
{
    STACK_OF(ASN1_TYPE) *sk;
    EVP_PKEY *maker = der_key(makerCert, makerLen);
    char created[32];
    time_t now = time(NULL);
    int r;
    if (!maker || !userCert || !pic || piclen <= 0) { EVP_PKEY_free(maker); return -1; }
    if (*dgstlen < 32) { EVP_PKEY_free(maker); return -2; }
    strftime(created, sizeof created, "%Y-%m-%d %H:%M:%S", localtime(&now));
    sk = sk_ASN1_TYPE_new_null();
    add_bytes(sk, V_ASN1_OCTET_STRING, makerCert, makerLen);
    add_bytes(sk, V_ASN1_OCTET_STRING, userCert, userLen);
    add_bytes(sk, V_ASN1_OCTET_STRING, pic, piclen);
    add_int(sk, picw);
    add_int(sk, pich);
    add_text(sk, pictype);
    add_int(sk, propType);
    add_int(sk, headerVersion);
    add_bytes(sk, V_ASN1_OCTET_STRING, infoName, infoName ? (int)strlen(infoName) : 0);
    add_text(sk, esId);
    add_text(sk, headerId);
    add_text(sk, headerVid);
    add_text(sk, start);
    add_text(sk, end);
    add_text(sk, created);
    r = put(sk, out, outlen);
    if (!r && !package_digest(maker, out, *outlen, digest)) r = -3;
    if (!r) *dgstlen = 32;
    EVP_PKEY_free(maker);
    return r;
}

int GetSealData(const unsigned char *seal, int seallen, const unsigned char *sig, int siglen, unsigned char *out, int *outlen)
{
    STACK_OF(ASN1_TYPE) *sk, *pkg;
    const unsigned char *p = seal;
    if (!seal || !sig || siglen <= 0 || !(pkg = d2i_ASN1_SEQUENCE_ANY(NULL, &p, seallen))) return -1;
    sk_ASN1_TYPE_pop_free(pkg, ASN1_TYPE_free);
    sk = sk_ASN1_TYPE_new_null();
    add_bytes(sk, V_ASN1_SEQUENCE, seal, (int)(p - seal));
    add_bytes(sk, V_ASN1_OCTET_STRING, sig, siglen);
    return put(sk, out, outlen);
}

/* Splits a seal into its package fields and, for a signed seal, the signature. */
typedef struct {
    STACK_OF(ASN1_TYPE) *outer, *fields;
    const unsigned char *pkg;
    int pkglen;
    ASN1_STRING *sig;
} parsed;

static void parsed_free(parsed *s)
{
    if (s->fields != s->outer) sk_ASN1_TYPE_pop_free(s->fields, ASN1_TYPE_free);
    sk_ASN1_TYPE_pop_free(s->outer, ASN1_TYPE_free);
}

static int parse(const unsigned char *seal, int len, parsed *s)
{
    const unsigned char *p = seal;
    ASN1_TYPE *first;
    memset(s, 0, sizeof *s);
    if (!seal || !(s->outer = d2i_ASN1_SEQUENCE_ANY(NULL, &p, len)) || sk_ASN1_TYPE_num(s->outer) < 1) return 0;
    first = sk_ASN1_TYPE_value(s->outer, 0);
    if (first->type == V_ASN1_SEQUENCE && sk_ASN1_TYPE_num(s->outer) == 2) {
        s->pkg = first->value.sequence->data;
        s->pkglen = first->value.sequence->length;
        p = s->pkg;
        s->fields = d2i_ASN1_SEQUENCE_ANY(NULL, &p, s->pkglen);
        s->sig = sk_ASN1_TYPE_value(s->outer, 1)->value.octet_string;
    } else {
        s->pkg = seal;
        s->pkglen = (int)(p - seal);
        s->fields = s->outer;
    }
    return s->fields && sk_ASN1_TYPE_num(s->fields) == F_COUNT;
}

static ASN1_STRING *field(parsed *s, int i) { return sk_ASN1_TYPE_value(s->fields, i)->value.asn1_string; }

static long field_int(parsed *s, int i) { return ASN1_INTEGER_get(sk_ASN1_TYPE_value(s->fields, i)->value.integer); }

static int copy_out(ASN1_STRING *v, unsigned char *out, int *len)
{
    if (v->length > *len) return 0;
    memcpy(out, v->data, v->length);
    *len = v->length;
    return 1;
}

/* The DLL takes no lengths for GetSealInfo's text fields: its caller gives 32 bytes for the picture type and 64 for each
 * other. A text that does not fit, with its terminating zero, is not written. */
static int copy_text(ASN1_STRING *v, char *out, int size)
{
    if (v->length >= size) return 0;
    memcpy(out, v->data, v->length);
    out[v->length] = 0;
    return 1;
}

int GetSealInfo(const unsigned char *seal, int seallen, unsigned char *makecer, int *makelen, unsigned char *usercer, int *userlen,
                unsigned char *pic, int *piclen, int *picw, int *pich, char *pictype, int *propType, int *headerVersion,
                unsigned char *infoName, char *esId, char *headerId, char *headerVid, char *start, char *end, char *created,
                unsigned char *sig, int *siglen)
{
    parsed s;
    int r = -1;
    if (parse(seal, seallen, &s) && copy_out(field(&s, F_MAKER), makecer, makelen) && copy_out(field(&s, F_USER), usercer, userlen)
        && copy_out(field(&s, F_PIC), pic, piclen)) {
        *picw = (int)field_int(&s, F_W);
        *pich = (int)field_int(&s, F_H);
        *propType = (int)field_int(&s, F_PROP);
        *headerVersion = (int)field_int(&s, F_VER);
        r = -3;
        if (copy_text(field(&s, F_TYPE), pictype, 32) && copy_text(field(&s, F_NAME), (char *)infoName, 64)
            && copy_text(field(&s, F_ESID), esId, 64) && copy_text(field(&s, F_HID), headerId, 64)
            && copy_text(field(&s, F_HVID), headerVid, 64) && copy_text(field(&s, F_START), start, 64)
            && copy_text(field(&s, F_END), end, 64) && copy_text(field(&s, F_CREATE), created, 64)) {
            if (!s.sig) *siglen = 0;
            r = !s.sig || copy_out(s.sig, sig, siglen) ? 0 : -2;
        }
    }
    parsed_free(&s);
    return r;
}

int VerifySealData(const unsigned char *seal, int seallen, const unsigned char *root, int rootlen, const unsigned char *crl, int crllen)
{
    parsed s;
    unsigned char digest[32];
    ASN1_STRING *maker_der;
    X509 *maker = NULL, *ca = NULL;
    X509_CRL *list = NULL;
    EVP_PKEY *pub = NULL;
    X509_REVOKED *revoked;
    const unsigned char *p;
    int r = -1;
    if (!parse(seal, seallen, &s) || !s.sig) goto done;
    maker_der = field(&s, F_MAKER);
    r = -2;
    if (!(maker = key_x509(maker_der->data, maker_der->length)) || !(pub = X509_get_pubkey(maker))
        || !package_digest(pub, s.pkg, s.pkglen, digest) || !verify_digest(pub, digest, 32, s.sig->data, s.sig->length)) goto done;
    r = -3;
    if (root && rootlen > 0 && (!(ca = key_x509(root, rootlen)) || X509_verify(maker, X509_get0_pubkey(ca)) != 1)) goto done;
    r = -4;
    if (crl && crllen > 0) {
        p = crl;
        if (!(list = d2i_X509_CRL(NULL, &p, crllen)) || (ca && X509_CRL_verify(list, X509_get0_pubkey(ca)) != 1)
            || X509_CRL_get0_by_cert(list, &revoked, maker) == 1) goto done;
    }
    r = 0;
done:
    parsed_free(&s);
    X509_free(maker);
    X509_free(ca);
    X509_CRL_free(list);
    EVP_PKEY_free(pub);
    return r;
}

int GetProducts(char *products)
{
    products[0] = 0;
    return 0;
}
