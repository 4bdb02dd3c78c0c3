/*
 * Wraps a native vmdk_mount.MountLibrary pointer and passes it to the Load and Unload exports of
 * libvmdk_mount.dll. Both branches of Dispose(bool) end in MountLibrary_free. Each branch clears
 * mount_library_ after freeing, so repeated disposal releases the pointer only once.
 */
using System;
using System.Runtime.InteropServices;

namespace managed_vmdk_mount {
public unsafe class MountLibrary : IDisposable {
  vmdk_mount.MountLibrary* mount_library_;

  [DllImport("libmount_library_wrapper.dll", EntryPoint = "MountLibrary_new")]
  private extern static vmdk_mount.MountLibrary* MountLibrary_new();

  public MountLibrary() {
    mount_library_ = MountLibrary_new();
  }

  ~MountLibrary() {
    Dispose(false);
  }

  private void DestroyMountLibrary() {
    FreeMountLibrary();
  }

  [DllImport("libvmdk_mount.dll", EntryPoint = "Load")]
  private extern static void _Load(vmdk_mount.MountLibrary* mount_library);
  /// <summary>
  /// The native Load returns void, so no success or failure reaches the caller.
  /// </summary>
  public void Load() {
    _Load(mount_library_);
  }

  [DllImport("libvmdk_mount.dll", EntryPoint = "Unload")]
  private extern static void _Unload(vmdk_mount.MountLibrary* mount_library);
  public void Unload() {
    _Unload(mount_library_);
  }

  private void FinalizeMountLibrary() {
    FreeMountLibrary();
  }

  [DllImport("libmount_library_wrapper.dll", EntryPoint = "MountLibrary_free")]
  private extern static void MountLibrary_free(vmdk_mount.MountLibrary* mount_library);

  private void FreeMountLibrary() {
  if (mount_library_ != null) {
    MountLibrary_free(mount_library_);
    mount_library_ = null;
  }
}

  /// <summary>
  /// Same steps as FreeMountLibrary, so disposing and finalizing release the pointer the same way.
  /// </summary>
  private void DisposeMountLibrary() {
  if (mount_library_ != null) {
    MountLibrary_free(mount_library_);
    mount_library_ = null;
  }
}

protected virtual void Dispose(bool disposing) {
  if (disposing) {
    DisposeMountLibrary();
  } else {
    FinalizeMountLibrary();
  }
}

  public void Dispose() {
    Dispose(true);
    GC.SuppressFinalize(this);
  }
}
}
