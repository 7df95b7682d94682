/* Stand-in for the profile functions of Windows' kernel32 (GetPrivateProfileString,
   WritePrivateProfileString) that Utils.IniFile imports. Built into bin/ as libkernel32.so,
   which Mono loads for [DllImport("kernel32")]; it reads and writes real ini files. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>
#include <stdint.h>

typedef struct { char **lines; int count; } ini_t;

static char *trim(char *s) {
    while (*s && isspace((unsigned char)*s)) s++;
    char *e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

static void ini_load(const char *path, ini_t *ini) {
    ini->lines = NULL; ini->count = 0;
    FILE *f = fopen(path, "rb");
    if (!f) return;
    char buf[8192];
    while (fgets(buf, sizeof buf, f)) {
        size_t n = strlen(buf);
        while (n && (buf[n-1] == '\n' || buf[n-1] == '\r')) buf[--n] = 0;
        char *s = buf;
        if (ini->count == 0 && (unsigned char)s[0] == 0xEF && (unsigned char)s[1] == 0xBB && (unsigned char)s[2] == 0xBF) s += 3;
        ini->lines = realloc(ini->lines, sizeof(char *) * (ini->count + 1));
        ini->lines[ini->count++] = strdup(s);
    }
    fclose(f);
}

static void ini_free(ini_t *ini) {
    for (int i = 0; i < ini->count; i++) free(ini->lines[i]);
    free(ini->lines);
}

/* the section named in line i, or NULL when the line is not a section header */
static int section_is(const char *line, const char *section) {
    char tmp[8192];
    strncpy(tmp, line, sizeof tmp - 1); tmp[sizeof tmp - 1] = 0;
    char *s = trim(tmp);
    if (*s != '[') return 0;
    char *e = strchr(s, ']');
    if (!e) return 0;
    *e = 0;
    return strcasecmp(trim(s + 1), section) == 0;
}

static int is_section(const char *line) {
    while (*line && isspace((unsigned char)*line)) line++;
    return *line == '[';
}

/* splits "key=value" into key and value (trimmed, quotes removed); 0 when the line has no key */
static int key_value(const char *line, char *key, char *value) {
    char tmp[8192];
    strncpy(tmp, line, sizeof tmp - 1); tmp[sizeof tmp - 1] = 0;
    char *s = trim(tmp);
    if (*s == ';' || *s == '#' || *s == '[' || *s == 0) return 0;
    char *eq = strchr(s, '=');
    if (!eq) return 0;
    *eq = 0;
    strcpy(key, trim(s));
    char *v = trim(eq + 1);
    size_t n = strlen(v);
    if (n >= 2 && ((v[0] == '"' && v[n-1] == '"') || (v[0] == '\'' && v[n-1] == '\''))) { v[n-1] = 0; v++; }
    strcpy(value, v);
    return 1;
}

static int copy_out(char *ret, int size, const char *s) {
    if (size <= 0) return 0;
    int n = (int)strlen(s);
    if (n > size - 1) n = size - 1;
    memcpy(ret, s, n);
    ret[n] = 0;
    return n;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret, int size, const char *path) {
    ini_t ini;
    ini_load(path, &ini);
    char k[8192], v[8192];
    int in = 0, result = -1, pos = 0;
    for (int i = 0; i < ini.count && result < 0; i++) {
        if (is_section(ini.lines[i])) { in = section != NULL && section_is(ini.lines[i], section); continue; }
        if (!in || !key_value(ini.lines[i], k, v)) continue;
        if (key == NULL) {
            /* every key of the section, each ended by a zero, the list by a second zero */
            int n = (int)strlen(k);
            if (pos + n + 2 > size) break;
            memcpy(ret + pos, k, n + 1);
            pos += n + 1;
        } else if (strcasecmp(k, key) == 0) {
            result = copy_out(ret, size, v);
        }
    }
    ini_free(&ini);
    if (key == NULL) {
        if (size > 0) ret[pos < size ? pos : size - 1] = 0;
        return pos;
    }
    if (result < 0) result = copy_out(ret, size, def ? def : "");
    return result;
}

int64_t WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path) {
    if (section == NULL) return 0;
    ini_t ini;
    ini_load(path, &ini);
    char k[8192], v[8192];
    int start = -1, end = ini.count, found = -1;
    for (int i = 0; i < ini.count; i++) {
        if (is_section(ini.lines[i])) {
            if (start >= 0) { end = i; break; }
            if (section_is(ini.lines[i], section)) start = i;
            continue;
        }
        if (start >= 0 && key && found < 0 && key_value(ini.lines[i], k, v) && strcasecmp(k, key) == 0) found = i;
    }
    FILE *f = fopen(path, "wb");
    if (!f) { ini_free(&ini); return 0; }
    for (int i = 0; i < ini.count; i++) {
        if (key == NULL && start >= 0 && i >= start && i < end) continue;      /* the section is deleted */
        if (i == found) {
            if (value != NULL) fprintf(f, "%s=%s\n", key, value);           /* a NULL value deletes the key */
            continue;
        }
        if (i == end && start >= 0 && found < 0 && key && value) {
            fprintf(f, "%s=%s\n", key, value);
            found = -2;
        }
        fprintf(f, "%s\n", ini.lines[i]);
    }
    if (key && value && found == -1) {
        if (start < 0) fprintf(f, "[%s]\n", section);
        fprintf(f, "%s=%s\n", key, value);
    }
    fclose(f);
    ini_free(&ini);
    return 1;
}

/* System.Text.Encoding.CodePages asks kernel32 for the system's ANSI code page: there is none here (FALSE),
   so the default encoding stays Mono's own */
int GetCPInfoExW(unsigned int CodePage, unsigned int Flags, void *CPInfoEx) {
    (void)CodePage; (void)Flags; (void)CPInfoEx;
    return 0;
}
