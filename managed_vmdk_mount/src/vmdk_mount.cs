/*
 * The native types of libvmdk_mount.dll. Their layout stays inside the native library, so the
 * wrappers only hold pointers to them.
 */
namespace vmdk_mount {
public struct MountLibrary {
}

public struct Mounter {
}
}
