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
void MountLibrary_free(MountLibrary *library) { free(library); }
bool UnmountAll(Mounter *mounter);
Mounter *Mounter_new(void) {
  Mounter *m = calloc(1, sizeof(Mounter));
  UnmountAll(m);
  return m;
}
void Mounter_free(Mounter *mounter) { free(mounter); }
void Mounter_delete(Mounter *mounter) { free(mounter); }

/* libvmdk_mount.dll */
void Load(MountLibrary *library) { library->loaded = true; }
void Unload(MountLibrary *library) { library->loaded = false; }
bool Connect(Mounter *mounter) { return mounter->connected = true; }

bool OpenDiskSet(Mounter *mounter, const char **vmdks, int count) {
  for (int i = 0; i < count; i++) {
    FILE *f = fopen(vmdks[i], "rb");
    if (f == NULL) return false;
    fclose(f);
  }
  mounter->volumes = count;
  return true;
}

uint64_t volume_count(Mounter *mounter) { return mounter->volumes; }

bool Mount(Mounter *mounter, const char **drives, const uint64_t *volumes, int count) {
  for (int i = 0; i < count; i++) {
    if (volumes[i] >= mounter->volumes) return false;
  }
  for (int i = 0; i < count; i++) mounter->drive_volume[toupper((unsigned char)drives[i][0]) - 'A'] = volumes[i];
  return true;
}

bool UnmountAll(Mounter *mounter) {
  for (int i = 0; i < 26; i++) mounter->drive_volume[i] = -1;
  return true;
}

bool CloseDiskSet(Mounter *mounter) {
  UnmountAll(mounter);
  mounter->volumes = 0;
  return true;
}
