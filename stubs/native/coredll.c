/*
 * Stand-in for the Windows CE registry calls of coredll.dll (RegOpenKeyEx,
 * RegQueryValueEx and RegCloseKey), built as libcoredll.so so Mono can resolve
 * [DllImport("coredll.dll")] on Linux.  Keys and values are read from a plain
 * text file whose path is in the environment variable FIELDFORMS_REGISTRY; the
 * variable is read and the file re-read at each call.
 *
 * File format (UTF-8, an optional leading byte order mark is skipped):
 *
 *   ; a comment
 *   [HKEY_CURRENT_USER\Software\Renvaren\FieldForms Sync]
 *   FormsPath=\My Documents\FieldForms\
 *
 * - "[ROOT\Sub\Key]" starts a key: root name (HKEY_CURRENT_USER or
 *   HKEY_LOCAL_MACHINE), a backslash, the sub key.  A key exists exactly when it has a section line.
 * - "Name=Value" gives a string value (REG_SZ) of the current key.  The name
 *   runs to the first '='; nothing around the '=' is trimmed.  "=Value" is the
 *   default (unnamed) value.  Lines before the first section are ignored.
 * - Blank lines and lines starting with ';' are ignored; trailing CR, LF,
 *   spaces and tabs are stripped from every line.
 * - Key and value names match case-insensitively (ASCII letters only).  If a
 *   value is given more than once, the first one in the file wins.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>

#define EXPORT __attribute__((visibility("default")))
#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_OUTOFMEMORY 14
#define ERROR_MORE_DATA 234
#define MAX_KEYS 64

static const struct { unsigned int hkey; const char *name; } roots[] = {
    { 0x80000001u, "HKEY_CURRENT_USER" }, { 0x80000002u, "HKEY_LOCAL_MACHINE" } };

static char *keys[MAX_KEYS];   /* opened key names; handle = index + 1 */

static int same(const char *a, const char *b)
{
    for (; *a && *b; a++, b++)
        if (tolower((unsigned char)*a) != tolower((unsigned char)*b)) return 0;
    return *a == *b;
}

static const char *key_name(unsigned int h)   /* opened key or root, else NULL */
{
    size_t i;
    if (h >= 1 && h <= MAX_KEYS) return keys[h - 1];
    for (i = 0; i < sizeof roots / sizeof roots[0]; i++)
        if (roots[i].hkey == h) return roots[i].name;
    return NULL;
}

/* Scans the file for section `key`.  With `name` NULL, returns 1 if the
 * section exists; otherwise copies the value into a malloc'ed *value. */
static int lookup(const char *key, const char *name, char **value)
{
    const char *path = getenv("FIELDFORMS_REGISTRY");
    FILE *f = path ? fopen(path, "rb") : NULL;
    char *text = NULL, *line, *next, *end;
    long size = 0;
    int in_key = 0, found = 0;

    if (!f) return 0;
    if (fseek(f, 0, SEEK_END) == 0 && (size = ftell(f)) >= 0 && fseek(f, 0, SEEK_SET) == 0
        && (text = malloc((size_t)size + 1)) != NULL)
        size = (long)fread(text, 1, (size_t)size, f);
    fclose(f);
    if (!text) return 0;
    text[size] = '\0';
    line = strncmp(text, "\xEF\xBB\xBF", 3) == 0 ? text + 3 : text;
    for (; line && !found; line = next) {
        next = strchr(line, '\n');
        if (next) *next++ = '\0';
        end = line + strlen(line);
        while (end > line && strchr("\r\n \t", end[-1])) *--end = '\0';
        if (*line == '\0' || *line == ';') continue;
        if (*line == '[' && end[-1] == ']') {
            end[-1] = '\0';
            in_key = same(line + 1, key);
            found = in_key && !name;
        } else if (in_key && name && (end = strchr(line, '=')) != NULL) {
            *end = '\0';
            if (same(line, name) && (*value = malloc(strlen(end + 1) + 1)) != NULL) {
                strcpy(*value, end + 1);
                found = 1;
            }
        }
    }
    free(text);
    return found;
}

/* UTF-8 to UTF-16LE; writes to out when non-NULL, returns the byte count.
 * A byte that starts no sequence becomes U+FFFD. */
static int to_utf16(const unsigned char *s, unsigned char *out)
{
    int n = 0, len, i;
    unsigned long c;
    while (*s) {
        c = *s;
        len = c < 0x80 ? 1 : (c & 0xE0) == 0xC0 ? 2 : (c & 0xF0) == 0xE0 ? 3 : (c & 0xF8) == 0xF0 ? 4 : 0;
        if (len > 1) c &= 0x3F >> (len - 1);
        for (i = 1; i < len; i++) {
            if ((s[i] & 0xC0) != 0x80) { len = 0; break; }
            c = (c << 6) | (s[i] & 0x3F);
        }
        if (len == 0) { c = 0xFFFD; len = 1; }
        s += len;
        if (c >= 0x10000) {
            c -= 0x10000;
            if (out) { out[n] = (c >> 10) & 0xFF; out[n + 1] = 0xD8 | (c >> 18); }
            n += 2;
            c = 0xDC00 | (c & 0x3FF);
        }
        if (out) { out[n] = c & 0xFF; out[n + 1] = (c >> 8) & 0xFF; }
        n += 2;
    }
    return n;
}

EXPORT int RegOpenKeyEx(unsigned int hKey, const char *lpSubKey, int ulOptions,
                        int samDesired, unsigned int *phkResult)
{
    const char *parent = key_name(hKey);
    char *full;
    int i;
    (void)ulOptions; (void)samDesired;

    if (!parent) return ERROR_INVALID_HANDLE;
    if (!lpSubKey) lpSubKey = "";
    if (!(full = malloc(strlen(parent) + strlen(lpSubKey) + 2))) return ERROR_OUTOFMEMORY;
    sprintf(full, *lpSubKey ? "%s\\%s" : "%s", parent, lpSubKey);
    if (!lookup(full, NULL, NULL)) { free(full); return ERROR_FILE_NOT_FOUND; }
    for (i = 0; i < MAX_KEYS && keys[i]; i++)
        ;
    if (i == MAX_KEYS) { free(full); return ERROR_OUTOFMEMORY; }
    keys[i] = full;
    *phkResult = (unsigned int)i + 1;
    return ERROR_SUCCESS;
}

EXPORT int RegCloseKey(unsigned int hKey)
{
    if (hKey < 1 || hKey > MAX_KEYS || !keys[hKey - 1]) return ERROR_INVALID_HANDLE;
    free(keys[hKey - 1]);
    keys[hKey - 1] = NULL;
    return ERROR_SUCCESS;
}

EXPORT int RegQueryValueEx(unsigned int hKey, const char *lpValueName, int lpReserved,
                           int *lpType, unsigned char *lpData, int *lpcbData)
{
    char *value = NULL;
    int needed;
    (void)lpReserved;

    if (hKey < 1 || hKey > MAX_KEYS || !keys[hKey - 1]) return ERROR_INVALID_HANDLE;
    if (!lookup(keys[hKey - 1], lpValueName ? lpValueName : "", &value)) return ERROR_FILE_NOT_FOUND;
    needed = to_utf16((const unsigned char *)value, NULL) + 2;
    if (lpType) *lpType = 1;   /* REG_SZ */
    if (lpData) {
        if (!lpcbData || *lpcbData < needed) {
            if (lpcbData) *lpcbData = needed;
            free(value);
            return ERROR_MORE_DATA;
        }
        to_utf16((const unsigned char *)value, lpData);
        lpData[needed - 2] = lpData[needed - 1] = 0;
    }
    if (lpcbData) *lpcbData = needed;
    free(value);
    return ERROR_SUCCESS;
}
