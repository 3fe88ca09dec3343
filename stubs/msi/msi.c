/*
 * Stand-in for Windows Installer (msi.dll), which cannot be had off Windows. Mono loads this
 * library, built as libmsi.so, for the [DllImport("msi.dll")] calls in src/MSI.cs. It holds only
 * the members that the update job calls.
 *
 * The installed products live in the text file named by the environment variable MSI_PRODUCTS:
 * one product a line, tab-separated Name=Value fields (ProductCode, UpgradeCode, the properties
 * read by MsiGetProductInfo, and AssignmentType, 1 for per machine). No file: no products.
 *
 * Strings: CharSet.Unicode arrives as UTF-16, CharSet.Auto, no CharSet and the UI handler's
 * message as UTF-8.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INSTALL_USEREXIT 1602
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_PROPERTY 1608
#define ERROR_INSTALL_SOURCE_ABSENT 1612

#define INSTALLSTATE_ABSENT 2
#define INSTALLLOGMODE_PROGRESS 1024
#define INSTALLMESSAGE_PROGRESS 0x0A000000
#define IDCANCEL 2
#define MSITRANSACTIONSTATE_ROLLBACK 0

typedef intptr_t (*InstallUIHandler)(void *context, uint32_t messageType, const char *message);

static InstallUIHandler uiHandler;
static uint32_t uiFilter;
static void *uiContext;
static int uiLevel = 1;
static void *uiWindow;

/* The products file as it stood when the transaction began; NULL with no transaction. */
static char *transactionCopy;

static char *readProducts(void)
{
    const char *path = getenv("MSI_PRODUCTS");
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *text = malloc(size + 1);
    text[fread(text, 1, size, f)] = 0;
    fclose(f);
    return text;
}

static void writeProducts(const char *text)
{
    const char *path = getenv("MSI_PRODUCTS");
    FILE *f = path ? fopen(path, "wb") : NULL;
    if (!f)
        return;
    fputs(text, f);
    fclose(f);
}

/* Copies the value of field name in the line starting at line into value; 0 when it is not there. */
static int fieldOf(const char *line, const char *name, char *value, size_t size)
{
    size_t nameLength = strlen(name);
    const char *p = line;
    while (*p && *p != '\n') {
        const char *end = p + strcspn(p, "\t\r\n");
        if ((size_t)(end - p) > nameLength && strncmp(p, name, nameLength) == 0 && p[nameLength] == '=') {
            size_t length = end - p - nameLength - 1;
            if (length >= size)
                length = size - 1;
            memcpy(value, p + nameLength + 1, length);
            value[length] = 0;
            return 1;
        }
        p = *end == '\t' ? end + 1 : end;
    }
    return 0;
}

static const char *nextLine(const char *line)
{
    const char *end = strchr(line, '\n');
    return end ? end + 1 : line + strlen(line);
}

/* The line of the product with that ProductCode, or NULL. */
static const char *findProduct(const char *text, const char *productCode)
{
    char code[64];
    for (const char *line = text; text && *line; line = nextLine(line))
        if (fieldOf(line, "ProductCode", code, sizeof code) && strcmp(code, productCode) == 0)
            return line;
    return NULL;
}

static void utf16ToUtf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80) {
            out[n++] = c;
        } else if (c < 0x800) {
            out[n++] = 0xC0 | c >> 6;
            out[n++] = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            out[n++] = 0xE0 | c >> 12;
            out[n++] = 0x80 | (c >> 6 & 0x3F);
            out[n++] = 0x80 | (c & 0x3F);
        } else {
            out[n++] = 0xF0 | c >> 18;
            out[n++] = 0x80 | (c >> 12 & 0x3F);
            out[n++] = 0x80 | (c >> 6 & 0x3F);
            out[n++] = 0x80 | (c & 0x3F);
        }
    }
    out[n] = 0;
}

/* Decodes UTF-8 into out when out is not NULL; returns the count of UTF-16 units. */
static size_t utf8ToUtf16(const char *in, uint16_t *out)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)in;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        while (more-- && (*p & 0xC0) == 0x80)
            c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (out) {
                out[n] = 0xD800 + ((c - 0x10000) >> 10);
                out[n + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF);
            }
            n += 2;
        } else {
            if (out)
                out[n] = c;
            n++;
        }
    }
    return n;
}

static int fileHasData(const char *path)
{
    struct stat st;
    return stat(path, &st) == 0 && S_ISREG(st.st_mode) && st.st_size > 0;
}

uint32_t MsiEnumRelatedProducts(const char *upgradeCode, uint32_t reserved, uint32_t index, char *productCode)
{
    char *text = readProducts();
    char code[64];
    uint32_t result = ERROR_NO_MORE_ITEMS;
    for (const char *line = text; text && *line; line = nextLine(line)) {
        if (fieldOf(line, "UpgradeCode", code, sizeof code) && strcmp(code, upgradeCode) == 0 && index-- == 0) {
            fieldOf(line, "ProductCode", productCode, 39);
            result = ERROR_SUCCESS;
            break;
        }
    }
    free(text);
    return result;
}

int32_t MsiGetProductInfo(const uint16_t *product, const uint16_t *property, uint16_t *valueBuf, int32_t *length)
{
    char code[64], name[64], value[4096];
    utf16ToUtf8(product, code, sizeof code);
    utf16ToUtf8(property, name, sizeof name);
    char *text = readProducts();
    const char *line = findProduct(text, code);
    int32_t result = ERROR_SUCCESS;
    if (!line) {
        result = ERROR_UNKNOWN_PRODUCT;
    } else if (!fieldOf(line, name, value, sizeof value)) {
        result = ERROR_UNKNOWN_PROPERTY;
    } else {
        size_t needed = utf8ToUtf16(value, NULL);
        if (needed >= (size_t)*length) {
            result = ERROR_MORE_DATA;
        } else {
            utf8ToUtf16(value, valueBuf);
            valueBuf[needed] = 0;
        }
        *length = needed;
    }
    free(text);
    return result;
}

uint32_t MsiIsProductElevated(const uint16_t *productCode, int32_t *elevated)
{
    char code[64], assignment[16];
    utf16ToUtf8(productCode, code, sizeof code);
    char *text = readProducts();
    const char *line = findProduct(text, code);
    if (line)
        *elevated = fieldOf(line, "AssignmentType", assignment, sizeof assignment) && strcmp(assignment, "1") == 0;
    free(text);
    return line ? ERROR_SUCCESS : ERROR_UNKNOWN_PRODUCT;
}

uint32_t MsiBeginTransaction(const uint16_t *name, uint32_t attributes, void **transaction, void **changeOfOwnerEvent)
{
    free(transactionCopy);
    transactionCopy = readProducts();
    if (!transactionCopy)
        transactionCopy = strdup("");
    *transaction = (void *)1;
    *changeOfOwnerEvent = NULL;
    return ERROR_SUCCESS;
}

uint32_t MsiEndTransaction(uint32_t state)
{
    if (transactionCopy && state == MSITRANSACTIONSTATE_ROLLBACK)
        writeProducts(transactionCopy);
    free(transactionCopy);
    transactionCopy = NULL;
    return ERROR_SUCCESS;
}

uint32_t MsiConfigureProduct(const char *productCode, int32_t installLevel, int32_t installState)
{
    if (installState != INSTALLSTATE_ABSENT)
        return ERROR_INVALID_PARAMETER;
    char *text = readProducts();
    const char *line = findProduct(text, productCode);
    uint32_t result = ERROR_SUCCESS;
    char localPackage[4096], installSource[4096], packageName[4096], source[8192];
    if (!line) {
        result = ERROR_UNKNOWN_PRODUCT;
    } else {
        int hasLocal = fieldOf(line, "LocalPackage", localPackage, sizeof localPackage) && fileHasData(localPackage);
        int hasSource = fieldOf(line, "InstallSource", installSource, sizeof installSource)
            && fieldOf(line, "PackageName", packageName, sizeof packageName);
        if (hasSource) {
            size_t n = strlen(installSource);
            snprintf(source, sizeof source, "%s%s%s", installSource, n && installSource[n - 1] != '/' ? "/" : "", packageName);
            hasSource = fileHasData(source);
        }
        if (!hasLocal && !hasSource)
            result = ERROR_INSTALL_SOURCE_ABSENT;
        else if (uiHandler && (uiFilter & INSTALLLOGMODE_PROGRESS)
                 && uiHandler(uiContext, INSTALLMESSAGE_PROGRESS, "1: 0 2: 100 3: 0 4: 0") == IDCANCEL)
            result = ERROR_INSTALL_USEREXIT;
    }
    if (result == ERROR_SUCCESS) {
        const char *end = nextLine(line);
        memmove((char *)line, end, strlen(end) + 1);
        writeProducts(text);
    }
    free(text);
    return result;
}

int32_t MsiSetInternalUI(uint32_t level, void **window)
{
    int32_t previous = uiLevel;
    void *previousWindow = uiWindow;
    uiLevel = level;
    if (window) {
        uiWindow = *window;
        *window = previousWindow;
    }
    return previous;
}

InstallUIHandler MsiSetExternalUI(InstallUIHandler handler, uint32_t messageFilter, void *context)
{
    InstallUIHandler previous = uiHandler;
    uiHandler = handler;
    uiFilter = messageFilter;
    uiContext = context;
    return previous;
}

uint32_t MsiEnableLog(uint32_t logMode, const char *logFile, uint32_t logAttributes)
{
    return ERROR_SUCCESS;
}
