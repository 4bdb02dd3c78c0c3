/*
 * Stand-in for mpr.dll's WNetAddConnection2, which UncHelper.Connect calls to open the share with the
 * user's credentials; there is no Windows network here. It connects nothing: it succeeds when the
 * remote name is a folder that exists, else returns ERROR_BAD_NETPATH (53).
 */
#include <sys/stat.h>

#define NO_ERROR 0
#define ERROR_BAD_NETPATH 53

typedef struct {
  int scope, type, display_type, usage;
  const char *local_name, *remote_name, *comment, *provider;
} NETRESOURCE;

int WNetAddConnection2(const NETRESOURCE *resource, const char *password, const char *username, int flags) {
  struct stat st;
  return (stat(resource->remote_name, &st) == 0 && S_ISDIR(st.st_mode)) ? NO_ERROR : ERROR_BAD_NETPATH;
}
