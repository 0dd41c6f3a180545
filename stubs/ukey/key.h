/* Stand-in for the USB security key (UKey), a device: its contents live in the folder named by the
 * environment variable GX_UKEY_DIR (made by make-key.sh); the key counts as inserted while that
 * folder holds a signing certificate. Shared by libReadKeyDll.so, libGetUkeyInfo.so, libPdfSign.so. */
#ifndef GX_UKEY_KEY_H
#define GX_UKEY_KEY_H
#include <openssl/evp.h>
#include <openssl/x509.h>

#define KEY_MAX_RETRIES 10

int key_present(void);
unsigned char *key_read(const char *name, long *len);          /* malloc'd, NULL when missing */
int key_write(const char *name, const unsigned char *data, long len);
int key_file_name(const char *name, char *out, size_t size);   /* files/<name>; 0 for a bad name */
int key_cert_matches(const unsigned char *cer, const char *which); /* "sign" or "enc" */
EVP_PKEY *key_private(const char *which);
X509 *key_x509(const unsigned char *der, long len);
int key_pin_check(const char *pin, int *retries);               /* 1 ok, 0 wrong, -1 locked/no key */
int key_pin_set(const char *pin);

int is_sm2(EVP_PKEY *pkey);
int sm3(const unsigned char *a, size_t alen, const unsigned char *b, size_t blen, unsigned char out[32]);
int sm2_z(EVP_PKEY *pub, unsigned char z[32]);
int sm2_msg_digest(EVP_PKEY *pub, const unsigned char *msg, size_t len, unsigned char out[32]);
int sign_digest(EVP_PKEY *key, const unsigned char *dg, size_t dglen, unsigned char *sig, size_t *siglen);
int verify_digest(EVP_PKEY *pub, const unsigned char *dg, size_t dglen, const unsigned char *sig, size_t siglen);
int pk_encrypt(EVP_PKEY *pub, const unsigned char *in, size_t inlen, unsigned char *out, size_t *outlen);
int pk_decrypt(EVP_PKEY *key, const unsigned char *in, size_t inlen, unsigned char *out, size_t *outlen);
#endif
