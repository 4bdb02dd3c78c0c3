/*
 * Stand-in for the mount library's libvmdk_mount.dll and libmount_library_wrapper.dll and the
 * kernel-mode driver behind them, a device that can't run here. Built into both libvmdk_mount.so and
 * libmount_library_wrapper.so. It mounts nothing: OpenDiskSet checks that each listed disk opens,
 * each disk of the open set counts as one volume, and Mount records the volume given to each drive.
 */
#include <ctype.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct {
  bool loaded;
} MountLibrary;

typedef struct {
  bool connected;
  uint64_t volumes;
  int64_t drive_volume[26]; /* volume mounted on drive 'A' + i, -1 for none */
} Mounter;

/* libmount_library_wrapper.dll */
MountLibrary *MountLibrary_new(void) { return calloc(1, sizeof(MountLibrary)); }
void MountLibrary_free(MountLibrary *w) { free(w); }
bool UnmountAll(Mounter *r);
Mounter *Mounter_new(void) {
  Mounter *m = calloc(1, sizeof(Mounter));
  UnmountAll(m);
  return m;
}
void Mounter_free(Mounter *w) { free(w); }
void Mounter_delete(Mounter *w) { free(w); }

/* libvmdk_mount.dll */
void Load(MountLibrary *r) { r->loaded = true; }
void Unload(MountLibrary *r) { r->loaded = false; }
bool Connect(Mounter *r) { return r->connected = true; }

bool OpenDiskSet(Mounter *r, const char **vmdks, int count) {
  for (int i = 0; i < count; i++) {
    FILE *f = fopen(vmdks[i], "rb");
    if (f == NULL) return false;
    fclose(f);
  }
  r->volumes = count;
  return true;
}

uint64_t volume_count(Mounter *r) { return r->volumes; }

bool Mount(Mounter *r, const char **drives, const uint64_t *volumes, int count) {
  for (int i = 0; i < count; i++) {
    if (volumes[i] >= r->volumes) return false;
  }
  for (int i = 0; i < count; i++) r->drive_volume[toupper((unsigned char)drives[i][0]) - 'A'] = volumes[i];
  return true;
}

bool UnmountAll(Mounter *r) {
  for (int i = 0; i < 26; i++) r->drive_volume[i] = -1;
  return true;
}

bool CloseDiskSet(Mounter *r) {
  UnmountAll(r);
  r->volumes = 0;
  return true;
}
