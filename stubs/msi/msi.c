/* Stand-in for the Windows Installer API msi.dll, for running SetupEXE under Mono: MsiGetProductInfoW
   reads a product's property from the file $STUB_ROOT/products/<product>/<property>, and
   MsiEnumRelatedProductsW finds the products whose property UpgradeCode is the given one. */
#include <dirent.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_PROPERTY 1608

/* Converts inlen bytes of in from one encoding to another into out; returns the bytes written. */
static size_t convert(const char *to, const char *from, const char *in, size_t inlen, char *out, size_t outlen)
{
    iconv_t cd = iconv_open(to, from);
    char *inp = (char *)in, *outp = out;
    size_t left = outlen;
    iconv(cd, &inp, &inlen, &outp, &left);
    iconv_close(cd);
    return outlen - left;
}

static void to_utf8(const uint16_t *text, char *out, size_t outlen)
{
    size_t n = 0;
    while (text[n])
        n++;
    out[convert("UTF-8", "UTF-16LE", (const char *)text, n * 2, out, outlen - 1)] = 0;
}

uint32_t MsiGetProductInfoW(const uint16_t *product, const uint16_t *property, uint16_t *value, uint32_t *cch)
{
    char name[256], attribute[256], path[4096], text[4096];
    struct stat st;
    const char *root = getenv("STUB_ROOT");
    to_utf8(product, name, sizeof name);
    to_utf8(property, attribute, sizeof attribute);
    snprintf(path, sizeof path, "%s/products/%s", root ? root : "", name);
    if (stat(path, &st) != 0 || !S_ISDIR(st.st_mode))
        return ERROR_UNKNOWN_PRODUCT;
    strncat(path, "/", sizeof path - strlen(path) - 1);
    strncat(path, attribute, sizeof path - strlen(path) - 1);
    FILE *file = fopen(path, "rb");
    if (!file)
        return ERROR_UNKNOWN_PROPERTY;
    size_t size = fread(text, 1, sizeof text, file);
    fclose(file);
    uint16_t wide[4096];
    uint32_t length = convert("UTF-16LE", "UTF-8", text, size, (char *)wide, sizeof wide) / 2;
    if (length >= *cch) {
        *cch = length;
        return ERROR_MORE_DATA;
    }
    memcpy(value, wide, length * 2);
    value[length] = 0;
    *cch = length;
    return 0;
}

uint32_t MsiEnumRelatedProductsW(const uint16_t *upgrade_code, uint32_t reserved, uint32_t index, uint16_t *product)
{
    uint16_t code[39];
    char path[4096];
    const char *root = getenv("STUB_ROOT");
    snprintf(path, sizeof path, "%s/products", root ? root : "");
    DIR *products = opendir(path);
    struct dirent *entry;
    while (products && (entry = readdir(products))) {
        uint32_t cch = 39;
        uint16_t name[256];
        name[convert("UTF-16LE", "UTF-8", entry->d_name, strlen(entry->d_name), (char *)name, sizeof name - 2) / 2] = 0;
        if (entry->d_name[0] == '.' || MsiGetProductInfoW(name, u"UpgradeCode", code, &cch) != 0)
            continue;
        size_t n = 0;
        while (code[n] && code[n] == upgrade_code[n])
            n++;
        if (code[n] == upgrade_code[n] && index-- == 0) {
            memcpy(product, name, sizeof code);
            product[38] = 0;
            closedir(products);
            return 0;
        }
    }
    if (products)
        closedir(products);
    return ERROR_NO_MORE_ITEMS;
}
