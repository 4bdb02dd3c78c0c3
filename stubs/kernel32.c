/*
 * Stand-in for kernel32.dll's GetPrivateProfileString, which ConfigReader's IniFile calls and which
 * these machines lack. Under Mono it is loaded with LD_PRELOAD=/full/path/libkernel32.so.
 * Copies the value of the key in the [section] of the INI file into the buffer (at most size-1
 * characters), else the default, and returns the length copied. Names match case-insensitively.
 */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s) {
  char *end;
  while (isspace((unsigned char)*s)) s++;
  end = s + strlen(s);
  while (end > s && isspace((unsigned char)end[-1])) *--end = '\0';
  return s;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret, int size,
                            const char *path) {
  char line[1024], *s, *sep;
  const char *value = def;
  int in_section = 0, n;
  FILE *f = fopen(path, "r");

  while (f != NULL && fgets(line, sizeof line, f) != NULL) {
    s = trim(line);
    if (*s == '[' && (sep = strchr(s, ']')) != NULL) {
      *sep = '\0';
      in_section = strcasecmp(trim(s + 1), section) == 0;
    } else if (in_section && (sep = strchr(s, '=')) != NULL) {
      *sep = '\0';
      if (strcasecmp(trim(s), key) == 0) {
        value = trim(sep + 1);
        break;
      }
    }
  }

  n = (int)strlen(value);
  if (n > size - 1) n = size - 1;
  memcpy(ret, value, n);
  ret[n] = '\0';
  if (f != NULL) fclose(f);
  return n;
}
