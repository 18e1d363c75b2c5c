/*
 * Stand-in for the three private-profile (INI file) functions of kernel32, the Windows library that
 * TalsaNex.IniFile calls. The build makes it into libkernel32.so beside the assemblies, where Mono
 * finds it. Sections and keys match without regard to case; a value is the text after '=', with
 * spaces and one pair of surrounding quotes taken off; lines starting with ';' are comments.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s)) s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = '\0';
    return s;
}

/* Finds key in section; copies its value into out (size bytes). Returns 1 when found. */
static int find_value(const char *section, const char *key, const char *path, char *out, size_t size)
{
    char line[4096], *s, *eq;
    int in_section = 0, found = 0;
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    while (!found && fgets(line, sizeof line, f))
    {
        s = trim(line);
        if (*s == '[')
        {
            char *close = strchr(s, ']');
            if (close) *close = '\0';
            in_section = strcasecmp(trim(s + 1), section) == 0;
        }
        else if (in_section && *s != ';' && (eq = strchr(s, '=')) != NULL)
        {
            *eq = '\0';
            if (strcasecmp(trim(s), key) == 0)
            {
                char *value = trim(eq + 1);
                size_t len = strlen(value);
                if (len >= 2 && (value[0] == '"' || value[0] == '\'') && value[len - 1] == value[0])
                {
                    value[len - 1] = '\0';
                    value++;
                }
                snprintf(out, size, "%s", value);
                found = 1;
            }
        }
    }
    fclose(f);
    return found;
}

int GetPrivateProfileString(const char *section, const char *key, const char *defvalue, char *retVal, int size, const char *filePath)
{
    if (size <= 0) return 0;
    if (!find_value(section, key, filePath, retVal, (size_t)size))
    {
        char copy[4096];
        snprintf(copy, sizeof copy, "%s", defvalue ? defvalue : "");
        snprintf(retVal, (size_t)size, "%s", trim(copy));
    }
    return (int)strlen(retVal);
}

int GetPrivateProfileInt(const char *section, const char *key, int defvalue, const char *filePath)
{
    char value[4096];
    if (!find_value(section, key, filePath, value, sizeof value)) return defvalue;
    return (int)strtol(value, NULL, 10);
}

/* Sets key=val in section, adding the section or the key where the file lacks them. */
long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *filePath)
{
    char line[4096], copy[4096], *s, *eq, *text = NULL;
    size_t len = 0, cap = 0;
    int in_section = 0, section_seen = 0, written = 0;
    FILE *f = fopen(filePath, "r");

#define APPEND(str) do { size_t n = strlen(str); if (len + n + 1 > cap) { cap = (len + n + 1) * 2; text = realloc(text, cap); } memcpy(text + len, str, n + 1); len += n; } while (0)
    APPEND("");
    while (f && fgets(line, sizeof line, f))
    {
        snprintf(copy, sizeof copy, "%s", line);
        s = trim(copy);
        if (*s == '[')
        {
            char *close = strchr(s, ']');
            if (in_section && !written)
            {
                APPEND(key); APPEND("="); APPEND(val); APPEND("\n");
                written = 1;
            }
            if (close) *close = '\0';
            in_section = strcasecmp(trim(s + 1), section) == 0;
            section_seen |= in_section;
        }
        else if (in_section && !written && *s != ';' && (eq = strchr(s, '=')) != NULL)
        {
            *eq = '\0';
            if (strcasecmp(trim(s), key) == 0)
            {
                APPEND(key); APPEND("="); APPEND(val); APPEND("\n");
                written = 1;
                continue;
            }
        }
        APPEND(line);
        if (line[strlen(line) - 1] != '\n') APPEND("\n");
    }
    if (f) fclose(f);
    if (!written)
    {
        if (!section_seen) { APPEND("["); APPEND(section); APPEND("]\n"); }
        APPEND(key); APPEND("="); APPEND(val); APPEND("\n");
    }
    f = fopen(filePath, "w");
    if (f) { fputs(text, f); fclose(f); }
    free(text);
    return f != NULL;
}
