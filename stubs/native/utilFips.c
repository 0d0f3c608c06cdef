/* Stand-in for the product's native utilFips.dll: encrypts and decrypts the NUL-terminated ASCII
   string in a buffer in place. The cipher is XTEA in CBC mode under a fixed key, with PKCS#7
   padding, and the ciphertext is hex-encoded so it stays printable ASCII. */
#include "common.h"
#include <ctype.h>

static const uint32_t KEY[4] = { 0x5A414C56, 0x494E4558, 0x44425057, 0x44464950 };

static void xtea_encrypt(uint32_t v[2])
{
    uint32_t v0 = v[0], v1 = v[1], sum = 0, delta = 0x9E3779B9;
    int i;
    for (i = 0; i < 32; i++) {
        v0 += (((v1 << 4) ^ (v1 >> 5)) + v1) ^ (sum + KEY[sum & 3]);
        sum += delta;
        v1 += (((v0 << 4) ^ (v0 >> 5)) + v0) ^ (sum + KEY[(sum >> 11) & 3]);
    }
    v[0] = v0; v[1] = v1;
}

static void xtea_decrypt(uint32_t v[2])
{
    uint32_t v0 = v[0], v1 = v[1], delta = 0x9E3779B9, sum = delta * 32;
    int i;
    for (i = 0; i < 32; i++) {
        v1 -= (((v0 << 4) ^ (v0 >> 5)) + v0) ^ (sum + KEY[(sum >> 11) & 3]);
        sum -= delta;
        v0 -= (((v1 << 4) ^ (v1 >> 5)) + v1) ^ (sum + KEY[sum & 3]);
    }
    v[0] = v0; v[1] = v1;
}

static void load_block(const unsigned char *p, uint32_t v[2])
{
    v[0] = (uint32_t)p[0] << 24 | (uint32_t)p[1] << 16 | (uint32_t)p[2] << 8 | p[3];
    v[1] = (uint32_t)p[4] << 24 | (uint32_t)p[5] << 16 | (uint32_t)p[6] << 8 | p[7];
}

static void store_block(unsigned char *p, const uint32_t v[2])
{
    int i;
    for (i = 0; i < 4; i++) { p[i] = v[0] >> (24 - 8 * i); p[4 + i] = v[1] >> (24 - 8 * i); }
}

/* Returns 1 when the buffer holds the hex ciphertext, 0 when it does not fit in size bytes. */
int EncryptFips(char *buf, unsigned int size, int flag)
{
    size_t len, padded, i, j;
    unsigned char *data;
    uint32_t chain[2] = { 0, 0 }, v[2];
    static const char hex[] = "0123456789ABCDEF";
    (void)flag;
    if (buf == NULL) return 0;
    len = strnlen(buf, size);
    padded = (len / 8 + 1) * 8;
    if (len >= size || padded * 2 + 1 > size) return 0;
    data = malloc(padded);
    memcpy(data, buf, len);
    memset(data + len, (int)(padded - len), padded - len);
    for (i = 0; i < padded; i += 8) {
        load_block(data + i, v);
        v[0] ^= chain[0]; v[1] ^= chain[1];
        xtea_encrypt(v);
        chain[0] = v[0]; chain[1] = v[1];
        store_block(data + i, v);
    }
    for (i = 0, j = 0; i < padded; i++) { buf[j++] = hex[data[i] >> 4]; buf[j++] = hex[data[i] & 15]; }
    buf[j] = 0;
    free(data);
    return 1;
}

static int hex_value(char c)
{
    if (c >= '0' && c <= '9') return c - '0';
    c = (char)toupper((unsigned char)c);
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

/* Returns 1 when the buffer held a valid ciphertext and now holds its plain text, else 0 and the
   buffer is left as it was. */
int DecryptFips(char *buf, unsigned int size, int flag)
{
    size_t len, n, i;
    unsigned char *data, pad;
    uint32_t chain[2] = { 0, 0 }, v[2], c[2];
    (void)flag;
    if (buf == NULL) return 0;
    len = strnlen(buf, size);
    if (len == 0 || len >= size || len % 16 != 0) return 0;
    n = len / 2;
    data = malloc(n);
    for (i = 0; i < n; i++) {
        int hi = hex_value(buf[2 * i]), lo = hex_value(buf[2 * i + 1]);
        if (hi < 0 || lo < 0) { free(data); return 0; }
        data[i] = (unsigned char)(hi << 4 | lo);
    }
    for (i = 0; i < n; i += 8) {
        load_block(data + i, v);
        c[0] = v[0]; c[1] = v[1];
        xtea_decrypt(v);
        v[0] ^= chain[0]; v[1] ^= chain[1];
        chain[0] = c[0]; chain[1] = c[1];
        store_block(data + i, v);
    }
    pad = data[n - 1];
    if (pad == 0 || pad > 8) { free(data); return 0; }
    memcpy(buf, data, n - pad);
    buf[n - pad] = 0;
    free(data);
    return 1;
}
