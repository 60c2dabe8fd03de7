/* Stands in for the Windows kernel32 library: GetPrivateProfileString, reading an ini file (UTF-8). */
#include <ctype.h>
#include <stdio.h>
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

static int copy_out(const char *value, char *result, int size)
{
    int n;
    if (result == NULL || size <= 0) return 0;
    n = (int)strlen(value);
    if (n > size - 1) n = size - 1;
    memcpy(result, value, (size_t)n);
    result[n] = '\0';
    return n;
}

int GetPrivateProfileString(const char *section, const char *key, const char *defaultValue,
                            char *result, int size, const char *fileName)
{
    char line[4096];
    int inSection = 0;
    FILE *f = fileName ? fopen(fileName, "r") : NULL;

    if (f != NULL && section != NULL && key != NULL)
    {
        while (fgets(line, sizeof line, f) != NULL)
        {
            char *text = trim(line), *eq;
            if (*text == '[')
            {
                char *close = strchr(text, ']');
                if (close != NULL) *close = '\0';
                inSection = strcasecmp(trim(text + 1), section) == 0;
            }
            else if (inSection && *text != ';' && (eq = strchr(text, '=')) != NULL)
            {
                *eq = '\0';
                if (strcasecmp(trim(text), key) == 0)
                {
                    fclose(f);
                    return copy_out(trim(eq + 1), result, size);
                }
            }
        }
    }
    if (f != NULL) fclose(f);
    return copy_out(defaultValue ? defaultValue : "", result, size);
}
