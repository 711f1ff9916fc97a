/* Stand-in for Windows' licensing API (Slc.dll), built into libSlc.so: SLGetWindowsInformation looks
 * the policy name up in the data file SLC_POLICY_FILE names, one "<name> <type> <value>" line each
 * (type dword: a number; sz: text; binary: hex bytes), and returns its type, length and data in
 * memory from malloc. An unknown name returns SL_E_VALUE_NOT_FOUND. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

#define S_OK 0u
#define SL_E_VALUE_NOT_FOUND 0xC004F012u
enum { SL_DATA_SZ = 1, SL_DATA_BINARY = 3, SL_DATA_DWORD = 4 };

uint32_t SLGetWindowsInformation(const uint16_t *valueName, uint32_t *type, uint32_t *size, void **value)
{
    char name[256], line[4096], key[256], kind[16], data[3800];
    size_t n = 0;
    /* The name comes as UTF-16; policy names are ASCII. */
    while (valueName[n] && n < sizeof name - 1) { name[n] = (char)valueName[n]; n++; }
    name[n] = 0;
    *type = 0; *size = 0; *value = NULL;
    const char *path = getenv("SLC_POLICY_FILE");
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f)
        return SL_E_VALUE_NOT_FOUND;
    uint32_t rc = SL_E_VALUE_NOT_FOUND;
    while (fgets(line, sizeof line, f)) {
        data[0] = 0;
        if (sscanf(line, "%255s %15s %3799[^\r\n]", key, kind, data) < 2 || strcmp(key, name) != 0)
            continue;
        if (strcmp(kind, "dword") == 0) {
            uint32_t v = (uint32_t)strtoul(data, NULL, 0);
            *value = malloc(4);
            memcpy(*value, &v, 4);
            *type = SL_DATA_DWORD; *size = 4;
        } else if (strcmp(kind, "sz") == 0) {
            size_t len = strlen(data);
            uint16_t *w = malloc((len + 1) * 2);
            for (size_t i = 0; i <= len; i++) w[i] = (unsigned char)data[i];
            *value = w;
            *type = SL_DATA_SZ; *size = (uint32_t)((len + 1) * 2);
        } else {
            unsigned char *b = malloc(strlen(data) / 2 + 1);
            uint32_t count = 0;
            unsigned int byte;
            for (char *p = data; sscanf(p, "%2x", &byte) == 1; p += 2) {
                b[count++] = (unsigned char)byte;
                while (p[2] == ' ') p++;
            }
            *value = b;
            *type = SL_DATA_BINARY; *size = count;
        }
        rc = S_OK;
        break;
    }
    fclose(f);
    return rc;
}
