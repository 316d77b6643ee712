/*
 * Stands in for the Windows kernel32 and advapi32 calls of IniFile and WindowsAccountManager, which Mono
 * cannot serve on Linux: the profile strings of an INI file, and the SID of an account, taken from the Unix
 * user database as the SID Samba gives a Unix user (S-1-22-1-<uid>). Mono loads it through Dalvonia.dll.config.
 */
#include <ctype.h>
#include <errno.h>
#include <pwd.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NONE_MAPPED 1332

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
        s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = 0;
    return s;
}

/* The section a "[name]" line opens, else NULL. */
static char *section_of(char *line)
{
    char *end;
    if (*line != '[' || (end = strchr(line, ']')) == NULL)
        return NULL;
    *end = 0;
    return trim(line + 1);
}

/* The value of a "key=value" line whose key is the given one, else NULL. */
static char *value_of(char *line, const char *key)
{
    char *eq = strchr(line, '=');
    if (eq == NULL)
        return NULL;
    *eq = 0;
    return strcasecmp(trim(line), key) == 0 ? trim(eq + 1) : NULL;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buf, int size, const char *file)
{
    char line[4096], *name, *value;
    const char *found = def ? def : "";
    int in_section = 0;
    FILE *f = fopen(file, "r");
    while (f != NULL && fgets(line, sizeof line, f) != NULL)
    {
        char *text = trim(line);
        if ((name = section_of(text)) != NULL)
            in_section = strcasecmp(name, section) == 0;
        else if (in_section && (value = value_of(text, key)) != NULL)
        {
            found = value;
            break;
        }
    }
    snprintf(buf, size, "%s", found);
    if (f != NULL)
        fclose(f);
    return (int)strlen(buf);
}

long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *file)
{
    char line[4096], copy[4096], *name;
    char *out = calloc(1, 1);
    size_t len = 0;
    int in_section = 0, written = 0;
    FILE *f = fopen(file, "r");

#define APPEND(text) do { size_t n = strlen(text); out = realloc(out, len + n + 1); memcpy(out + len, text, n + 1); len += n; } while (0)
    while (f != NULL && fgets(line, sizeof line, f) != NULL)
    {
        strcpy(copy, line);
        if ((name = section_of(trim(copy))) != NULL)
        {
            if (in_section && !written)
            {
                APPEND(key); APPEND("="); APPEND(val); APPEND("\n");
                written = 1;
            }
            in_section = strcasecmp(name, section) == 0;
        }
        else if (in_section && !written && value_of(copy, key) != NULL)
        {
            APPEND(key); APPEND("="); APPEND(val); APPEND("\n");
            written = 1;
            continue;
        }
        APPEND(line);
    }
    if (f != NULL)
        fclose(f);
    if (!written)
    {
        if (!in_section)
        {
            APPEND("["); APPEND(section); APPEND("]\n");
        }
        APPEND(key); APPEND("="); APPEND(val); APPEND("\n");
    }
    f = fopen(file, "w");
    if (f != NULL)
    {
        fputs(out, f);
        fclose(f);
    }
    free(out);
    return f != NULL;
}

/* Binary SID: revision 1, two sub-authorities, authority 22, then 1 (Unix users) and the uid. */
int LookupAccountName(const char *system, const char *account, unsigned char *sid, unsigned int *cbSid,
                      char *domain, unsigned int *cchDomain, int *use)
{
    static const char unixUser[] = "Unix User";
    struct passwd *pw = getpwnam(account);
    unsigned int uid;
    if (pw == NULL)
    {
        errno = ERROR_NONE_MAPPED;
        return 0;
    }
    if (sid == NULL || *cbSid < 16 || *cchDomain < sizeof unixUser)
    {
        *cbSid = 16;
        *cchDomain = sizeof unixUser;
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memset(sid, 0, 16);
    sid[0] = 1;
    sid[1] = 2;
    sid[7] = 22;
    sid[8] = 1;
    uid = (unsigned int)pw->pw_uid;
    sid[12] = uid & 0xff;
    sid[13] = (uid >> 8) & 0xff;
    sid[14] = (uid >> 16) & 0xff;
    sid[15] = (uid >> 24) & 0xff;
    *cbSid = 16;
    strcpy(domain, unixUser);
    *cchDomain = sizeof unixUser - 1;
    *use = 1;
    return 1;
}

int ConvertSidToStringSid(const unsigned char *sid, char **text)
{
    unsigned long long authority = 0;
    int i, count = sid[1];
    size_t len;
    *text = malloc(16 + count * 11);
    for (i = 2; i < 8; i++)
        authority = authority << 8 | sid[i];
    len = sprintf(*text, "S-%u-%llu", sid[0], authority);
    for (i = 0; i < count; i++)
    {
        const unsigned char *sub = sid + 8 + 4 * i;
        len += sprintf(*text + len, "-%u", sub[0] | sub[1] << 8 | sub[2] << 16 | (unsigned int)sub[3] << 24);
    }
    return 1;
}

void *LocalFree(void *mem)
{
    free(mem);
    return NULL;
}
