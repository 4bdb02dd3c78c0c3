/*
 * Wraps a native vmdk_mount.Mounter pointer and passes it to the Connect, OpenDiskSet, Mount,
 * CloseDiskSet, volume_count and UnmountAll exports of libvmdk_mount.dll. Cleanup runs through
 * Dispose(bool). Dispose(true) hands
 * the pointer to Mounter_delete, and the other branch hands it to Mounter_free in
 * libmount_library_wrapper.dll. Both branches clear mounter_, so the pointer is released at most
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace managed_vmdk_mount {
public unsafe class Mounter : IDisposable {
  /// <summary>
  /// Native handle given to every export; null after either release path has run.
  /// </summary>
  vmdk_mount.Mounter* mounter_;

  [DllImport("libmount_library_wrapper.dll", EntryPoint = "Mounter_new")]
  private extern static vmdk_mount.Mounter* Mounter_new();

  public Mounter() {
    mounter_ = Mounter_new();
  }

  ~Mounter() {
    Dispose(false);
  }

  private void DestroyMounter() {
    FreeMounter();
  }

  [DllImport("libvmdk_mount.dll", EntryPoint = "Connect")]
  [return: MarshalAs(UnmanagedType.U1)]
  private extern static bool _Connect(vmdk_mount.Mounter* mounter);
  /// <summary>
  /// Connects to the kernel-mode driver; false when it can't be reached.
  /// </summary>
  public bool Connect() {
    return _Connect(mounter_);
  }

  [DllImport("libvmdk_mount.dll", EntryPoint = "OpenDiskSet")]
  [return: MarshalAs(UnmanagedType.U1)]
  private extern static bool _OpenDiskSet(vmdk_mount.Mounter* mounter, string[] vmdks, int count);
  /// <summary>
  /// Opens the VM's vmdk descriptors as one disk set.
  /// </summary>
  public bool OpenDiskSet(List<string> vmdks) {
    return _OpenDiskSet(mounter_, vmdks.ToArray(), vmdks.Count);
  }

  [DllImport("libvmdk_mount.dll", EntryPoint = "Mount")]
  [return: MarshalAs(UnmanagedType.U1)]
  private extern static bool _Mount(vmdk_mount.Mounter* mounter, string[] drives, UInt64[] volumes, int count);
  /// <summary>
  /// Mounts each volume of the open disk set, given by its 0-based index, on its drive ("E:").
  /// </summary>
  public bool Mount(Dictionary<string, UInt64> mount_points) {
    return _Mount(mounter_, mount_points.Keys.ToArray(), mount_points.Values.ToArray(), mount_points.Count);
  }

  [DllImport("libvmdk_mount.dll", EntryPoint = "CloseDiskSet")]
  [return: MarshalAs(UnmanagedType.U1)]
  private extern static bool _CloseDiskSet(vmdk_mount.Mounter* mounter);
  /// <summary>
  /// The native result is read as one byte instead of the default four-byte Win32 BOOL.
  /// </summary>
  public bool CloseDiskSet() {
    return _CloseDiskSet(mounter_);
  }

  [DllImport("libvmdk_mount.dll", EntryPoint = "volume_count")]
  private extern static UInt64 _volume_count(vmdk_mount.Mounter* mounter);
  public UInt64 volume_count() {
    return _volume_count(mounter_);
  }

  [DllImport("libvmdk_mount.dll", EntryPoint = "UnmountAll")]
  [return: MarshalAs(UnmanagedType.U1)]
  private extern static bool _UnmountAll(vmdk_mount.Mounter* mounter);
  public bool UnmountAll() {
    return _UnmountAll(mounter_);
  }

  private void FinalizeMounter() {
    FreeMounter();
  }

  [DllImport("libmount_library_wrapper.dll", EntryPoint = "Mounter_free")]
  private extern static void Mounter_free(vmdk_mount.Mounter* mounter);

  private void FreeMounter() {
  if (mounter_ != null) {
    Mounter_free(mounter_);
    mounter_ = null;
  }
}


  [DllImport("libmount_library_wrapper.dll", EntryPoint = "Mounter_delete")]
  private extern static void Mounter_delete(vmdk_mount.Mounter* mounter);

  private void DisposeMounter() {
  if (mounter_ != null) {
    Mounter_delete(mounter_);
    mounter_ = null;
  }
}

protected virtual void Dispose(bool disposing) {
  if (disposing) {
    DisposeMounter();
  } else {
    FinalizeMounter();
  }
}

  public void Dispose() {
    Dispose(true);
    // Finalization is suppressed after the explicit release, so the runtime does no further
    // cleanup for this object.
    GC.SuppressFinalize(this);
  }
}
}
