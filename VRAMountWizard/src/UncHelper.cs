/*
 * Keeps all wizard state in static fields and wraps a mounting library (MountLibrary, Mounter)
 * plus the Win32 WNetAddConnection2 call. Its data dependencies force a fixed order: set UncPath,
 * which derives ConfigPath; Connect with Username and Pass; ReadConfigInfo fills VmInfo; GetVmdks
 * scans VmInfo.Path; GetVmdkPartitions loads the library, opens the disk set and names the
 * volumes; then SetBindings and Mount. Teardown runs Unmount, CloseDiskSet and DisposeLib. Steps
 * that talk to the share return RES_* codes, while library steps return booleans backed by the
 * isLibInitialized, isDiskSetOpen and isMounted flags, so repeated calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using managed_vmdk_mount;
using VRAMountWizard.ConfigHelpers;

namespace VRAMountWizard
{
    public static class UncHelper
    {
        public const int RES_SUCCESS = 0;
        public const int RES_ERR_NO_VMDKS = 1;
        public const int RES_ERR_CFG_NOT_FOUND = 2;
        public const int RES_ERR_CFG_WRONG_FMT = 3;
        public const int RES_ERR_CON_FAILED = 4;

        /// <summary>
        /// Matches \\, four dotted numbers from 0 to 255, then \share\ and 12 letters or digits;
        /// the pattern is anchored only at the start, so text after that is allowed.
        /// </summary>
        private const string UNC_PATH_PATTERN = @"^\\\\(?:(?:25[0-5]|2[0-4]\d|[01]\d\d|\d?\d)(?(?=\.?\d)\.)){4}\\share\\[A-Z0-9]{12}";
        /// <summary>
        /// Five groups of 8-4-4-4-12 letters or digits, anchored at both ends.
        /// </summary>
        private const string VM_NAME_PATTERN = @"^[A-Z0-9]{8}-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{12}$";
        /// <summary>
        /// Exactly eight digits.
        /// </summary>
        private const string VM_SAFESET_PATTERN = @"^\d{8}$";
        /// <summary>
        /// Same host prefix, then \mount\, a 12-character id, \$VSPHERE$\ and a name in the
        /// 8-4-4-4-12 shape, with at most one trailing backslash.
        /// </summary>
        private const string VM_PATH_PATTERN = @"^\\\\(?:(?:25[0-5]|2[0-4]\d|[01]\d\d|\d?\d)(?(?=\.?\d)\.)){4}\\mount\\[A-Z0-9]{12}\\\$VSPHERE\$\\[A-Z0-9]{8}-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{12}\\{0,1}$";
        private const string VMDK_EXT = "*.VMDK";
        /// <summary>
        /// Compared against upper-cased file names, so flat extent files match in any letter case.
        /// </summary>
        private const string VMDK_FLAT_EXT = @"FLAT.VMDK";
        private const string CFG_FILE_EXT = ".PRM";

        /// <summary>
        /// Applied to an already upper-cased string, so this match is case-exact.
        /// </summary>
        private const string PATH_REPLACE_OLD = @"\SHARE\";
        private const string PATH_REPLACE_NEW = @"\MOUNT\";

        private const int RESOURCETYPE_DISK = 1;
        private const int NO_ERROR = 0;

        /// <summary>
        /// A drive's index in this list is the key stored in bindings; A, B, J and U are not in the
        /// list and are never offered.
        /// </summary>
        private static List<string> drivePathes = new List<string> { @"C:\", @"D:\", @"E:\", @"F:\", @"G:\", @"H:\", @"I:\", @"K:\", @"L:\", @"M:\", @"N:\", @"O:\", @"P:\", @"Q:\", @"R:\", @"S:\", @"T:\", @"V:\", @"W:\", @"X:\", @"Y:\", @"Z:\" };
        private static string uncPath;
        private static List<string> vmdks;
        private static List<string> vmdkPartitions;
        /// <summary>
        /// Maps an index in drivePathes to an index in vmdkPartitions; the partition index is also
        /// the volume number given to Mount, so Partition 1 at index 0 mounts volume 0.
        /// </summary>
        private static Dictionary<int, int> bindings;
        private static bool isLibInitialized = false;
        private static bool isDiskSetOpen = false;
        private static bool isMounted = false;

        private static MountLibrary mountLib;
        private static Mounter mounter;

        public static string UncPath
        {
            // Returns an empty string until a value is set.
            get { return uncPath ?? ""; }
            set
            {
                uncPath = value;
                ConfigPath = Regex.Match(uncPath, UNC_PATH_PATTERN, RegexOptions.IgnoreCase).Value.ToUpper()
                    .Replace(PATH_REPLACE_OLD, PATH_REPLACE_NEW) + CFG_FILE_EXT;
            }
        }
        public static string ConfigPath { get; private set; }
        public static string Username { get; set; }
        public static string Pass { get; set; }
        public static VmInfo VmInfo { get; set; }

        /// <summary>
        /// Sequential layout so that the object marshals in the NETRESOURCE field order that
        /// WNetAddConnection2 reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class NetResource
        {
            public int Scope;
            public int Type;
            public int DisplayType;
            public int Usage;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }

        [DllImport("mpr.dll")]
        private static extern int WNetAddConnection2(NetResource netResource, string password, string username, int flags);

        /// <summary>
        /// Get list of available drives
        /// </summary>
        /// <returns>List of available drive letters</returns>
        public static List<string> GetDrives()
        {
            List<string> result = new List<string> { };
            foreach (string drive in drivePathes)
            {
                // Check if drive letter is not occupied by another drive
                if (!Directory.GetLogicalDrives().Contains(drive))
                {
                    result.Add(drive);
                }
            }

            return result;
        }

        /// <summary>
        /// Get list of vmdks in VM folder
        /// </summary>
        /// <returns>Operation status</returns>
        public static int GetVmdks()
        {
            // Exclude *FLAT.vmdk files
            try
            {
                // Subfolders are searched as well; a missing folder or an unreachable share raises
                // an IOException, which is reported as a failed connection.
                vmdks = Directory.GetFiles(VmInfo.Path, VMDK_EXT, SearchOption.AllDirectories).Where(f => !f.ToUpper().EndsWith(VMDK_FLAT_EXT)).ToList();
            }
            catch (IOException)
            {
                // if share is unavailable
                return RES_ERR_CON_FAILED;
            }

            if (vmdks.Count > 0)
            {
                return RES_SUCCESS;
            }
            else
            {
                return RES_ERR_NO_VMDKS;
            }
        }

        /// <summary>
        /// Get list of partitions for specific (already bound) VM
        /// </summary>
        /// <returns>List of partition strings in 'Partition N' format</returns>
        public static List<string> GetVmdkPartitions()
        {
            try
            {
                // Loads the library only once, but reopens the disk set on every call; any failed
                // step or any exception yields null.
                if (InitializeLib() && OpenDiskSet(vmdks))
                {
                    vmdkPartitions = new List<string> { };

                    // If volume_count returns 3, this adds strPartition formatted with 1, 2 and 3.
                    for (ulong i = mounter.volume_count(), j = 1; j <= i; j++)
                    {
                        vmdkPartitions.Add(string.Format(Properties.Resources.strPartition, j));
                    }

                    // A copy is returned, so callers cannot change the list that SetBindings and
                    // GetBindings index into.
                    return new List<string>(vmdkPartitions);
                }
                else
                {
                    return null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void SetBindings(Dictionary<string, string> binds)
        {
            bindings = new Dictionary<int, int>();

            foreach (KeyValuePair<string, string> pair in binds)
            {
                // Looks both values up by exact text; a drive or partition that is not found is
                // stored as index -1.
                bindings.Add(drivePathes.IndexOf(pair.Key), vmdkPartitions.IndexOf(pair.Value));
            }
        }

        public static Dictionary<string, string> GetBindings()
        {
            Dictionary<string, string> bindsS = new Dictionary<string, string>();

            foreach (KeyValuePair<int, int> pair in bindings)
            {
                // Rebuilds the string pairs from the stored indices, which needs SetBindings to
                // have run first.
                bindsS.Add(drivePathes[pair.Key], vmdkPartitions[pair.Value]);
            }

            return bindsS;
        }

        /// <summary>
        /// Connect to shared folder with config using user credentials
        /// </summary>
        /// <returns>Status</returns>
        public static int Connect()
        {
            NetResource share = new NetResource
            {
                Type = RESOURCETYPE_DISK,
                RemoteName = ConfigPath.Substring(0, ConfigPath.LastIndexOf("\\"))
            };

            // Any nonzero Win32 result is collapsed into RES_ERR_CON_FAILED.
            if (WNetAddConnection2(share, Pass, Username, 0) == NO_ERROR)
            {
                return RES_SUCCESS;
            }
            else
            {
                return RES_ERR_CON_FAILED;
            }
        }

        /// <summary>
        /// Read data from saved config file on shared folder
        /// </summary>
        /// <returns>Status</returns>
        public static int ReadConfigInfo()
        {
            try
            {
                VmInfo = ConfigReader.ReadConfigInfo(ConfigPath);
            }
            catch (FileNotFoundException)
            {
                return RES_ERR_CFG_NOT_FOUND;
            }

            if (VmInfo == null)
            {
                return RES_ERR_CFG_WRONG_FMT;
            }

            return RES_SUCCESS;
        }

        /// <summary>
        /// Mount specified volumes
        /// </summary>
        /// <returns>Success of mounting</returns>
        public static bool Mount()
        {
            if (!isMounted)
            {
                Dictionary<string, ulong> mount_points = new Dictionary<string, ulong>();

                foreach (KeyValuePair<int, int> pair in bindings)
                {
                    // A drive key such as E:\ becomes E:, paired with the partition index as the
                    // volume number.
                    mount_points.Add(drivePathes[pair.Key].Replace("\\", ""), (ulong)pair.Value);
                }

                // A false result leaves isMounted false, so a later call tries again.
                isMounted = mounter.Mount(mount_points);
            }

            return isMounted;
        }

        /// <summary>
        /// Unmount all volumes
        /// </summary>
        /// <returns>Success of unmounting</returns>
        public static bool Unmount()
        {
            if (isMounted)
            {
                // If UnmountAll fails, isMounted stays true, this returns false, and a later call
                // can retry.
                isMounted = !mounter.UnmountAll();
            }

            return !isMounted;
        }

        // Helper routines for library, disk set opening and validation
        #region HelperRoutines
        /// <summary>
        /// Initialize mounting library and make connection to kernel mode driver
        /// </summary>
        /// <returns>Status</returns>
        public static bool InitializeLib()
        {
            if (!isLibInitialized)
            {
                // New instances are made on every attempt until a connection succeeds.
                mountLib = new MountLibrary();
                mounter = new Mounter();

                // The library is loaded before connecting, and unloaded again if the driver
                // connection fails.
                mountLib.Load();

                if (mounter.Connect())
                {
                    isLibInitialized = true;
                }
                else
                {
                    mountLib.Unload();
                    isLibInitialized = false;
                }
            }

            return isLibInitialized;
        }

        /// <summary>
        /// Disconnect from kernel mode driver and release mounting library
        /// </summary>
        public static bool DisposeLib()
        {
            if (isLibInitialized)
            {
                mountLib.Unload();
                isLibInitialized = false;
            }

            // Returns the flag itself, so false means released, which is the opposite of what
            // Unmount's result means.
            return isLibInitialized;
        }

        /// <summary>
        /// Open specific disk set
        /// </summary>
        /// <param name="vmdks">List of vmdks</param>
        /// <returns>Status</returns>
        public static bool OpenDiskSet(List<string> vmdks)
        {
            // A set that is already open is closed first; if that close fails, the flag stays
            // true, the open is skipped, and true is returned.
            if (isDiskSetOpen)
            {
                isDiskSetOpen = !mounter.CloseDiskSet();
            }

            if (!isDiskSetOpen)
            {
                isDiskSetOpen = mounter.OpenDiskSet(vmdks);
            }

            return isDiskSetOpen;
        }

        /// <summary>
        /// Close current disk set
        /// </summary>
        /// <returns>Success of close</returns>
        public static bool CloseDiskSet()
        {
            if (isDiskSetOpen)
            {
                isDiskSetOpen = !mounter.CloseDiskSet();
            }

            // Returns the flag itself, so false means the set is closed.
            return isDiskSetOpen;
        }

        // Validation methods
        public static bool ValidateUncPath(string uncPath)
        {
            // The match ignores case, so both share and SHARE pass.
            return Regex.Match(uncPath, UNC_PATH_PATTERN, RegexOptions.IgnoreCase).Success;
        }

        public static bool ValidateUsername(string username)
        {
            return !string.IsNullOrEmpty(username);
        }

        public static bool ValidatePass(string pass)
        {
            return !string.IsNullOrEmpty(pass);
        }

        public static bool ValidateVmName(string vmName)
        {
            return Regex.Match(vmName, VM_NAME_PATTERN, RegexOptions.IgnoreCase).Success;
        }

        public static bool ValidateSafeset(string safeset)
        {
            return Regex.Match(safeset, VM_SAFESET_PATTERN, RegexOptions.IgnoreCase).Success;
        }

        public static bool ValidatePath(string path)
        {
            return Regex.Match(path, VM_PATH_PATTERN, RegexOptions.IgnoreCase).Success;
        }

        public static bool ValidateTask(string task)
        {
            return !string.IsNullOrEmpty(task);
        }
        #endregion

    }
}
