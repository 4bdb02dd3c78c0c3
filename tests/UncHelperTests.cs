/*
 * Tests UncHelper's static workflow against a folder tree built fresh for each test inside a
 * temporary working directory. The constructor lays out a share folder, a VM folder with a
 * descriptor VMDK, a flat VMDK and a subfolder holding a second descriptor, plus a config file;
 * Dispose restores the working directory and deletes the tree. OpenShare replays the connect,
 * config and VMDK steps the main window takes. Most tests start from that opened state, break one
 * file or folder, and check the resulting code. Validation rules are checked directly with
 * accepted and rejected inputs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VRAMountWizard;
using Xunit;

// UncHelper is static, so its tests share its state and must run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VRAMountWizard.Tests
{
    /// <summary>
    /// Each test runs in a new temp folder made current, holding a stand-in share: under Mono a
    /// backslash is a plain character of a file name, so the UNC names below are names in that folder.
    /// </summary>
    public class UncHelperTests : IDisposable
    {
        private const string UNC_PATH = @"\\127.0.0.1\share\abcdef123456";
        /// <summary>
        /// ConfigIsFoundAndRead expects UncHelper to derive exactly this path from UNC_PATH: same
        /// host, MOUNT folder, and the last segment upper-cased with .PRM.
        /// </summary>
        private const string CONFIG_PATH = @"\\127.0.0.1\MOUNT\ABCDEF123456.PRM";
        private const string SHARE_FOLDER = @"\\127.0.0.1\MOUNT";
        private const string VM_NAME = "12345678-ABCD-ABCD-ABCD-123456789ABC";
        private const string VM_PATH = @"\\127.0.0.1\mount\ABCDEF123456\$VSPHERE$\" + VM_NAME;

        /// <summary>
        /// Kept so Dispose can put the working directory back for later tests.
        /// </summary>
        private readonly string oldDirectory = Directory.GetCurrentDirectory();
        /// <summary>
        /// A random name gives each test instance its own folder, so nothing on disk carries over
        /// between tests.
        /// </summary>
        private readonly string tempDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public UncHelperTests()
        {
            Directory.CreateDirectory(tempDirectory);
            // Made current so the relative names below resolve inside the temp folder.
            Directory.SetCurrentDirectory(tempDirectory);
            Directory.CreateDirectory(SHARE_FOLDER);
            Directory.CreateDirectory(Path.Combine(VM_PATH, "SUB"));
            File.WriteAllText(Path.Combine(VM_PATH, "DISK1.VMDK"), "descriptor");
            // The flat file stays beside the descriptor so VmdksAreFoundWithoutFlatFiles can show
            // that it alone doesn't count.
            File.WriteAllText(Path.Combine(VM_PATH, "DISK1-FLAT.VMDK"), "data");
            File.WriteAllText(Path.Combine(VM_PATH, "SUB", "DISK2.VMDK"), "descriptor");
            // The config's path ends in a backslash, yet ConfigIsFoundAndRead expects VmInfo.Path
            // to equal VM_PATH without it.
            WriteConfig("20240131", VM_PATH + @"\");
        }

        public void Dispose()
        {
            // Restored first so that the temp folder is no longer the working directory when it is
            // deleted.
            Directory.SetCurrentDirectory(oldDirectory);
            Directory.Delete(tempDirectory, true);
        }

        private static void WriteConfig(string safeset, string path)
        {
            // Key=value lines under a [VMInfo] section, joined with \n.
            File.WriteAllText(CONFIG_PATH, "[VMInfo]\nVMName=" + VM_NAME + "\nSafeset=" + safeset
                + "\nPath=" + path + "\nTask=Nightly\n");
        }

        /// <summary>
        /// The steps the main window takes before it lists the partitions
        /// </summary>
        private static void OpenShare()
        {
            UncHelper.UncPath = UNC_PATH;
            UncHelper.Username = "user";
            UncHelper.Pass = "pass";
            // Each step is asserted, so a setup failure points at the step that broke.
            Assert.Equal(UncHelper.RES_SUCCESS, UncHelper.Connect());
            Assert.Equal(UncHelper.RES_SUCCESS, UncHelper.ReadConfigInfo());
            Assert.Equal(UncHelper.RES_SUCCESS, UncHelper.GetVmdks());
        }

        [Fact]
        public void ConfigIsFoundAndRead()
        {
            UncHelper.UncPath = UNC_PATH;
            // ConfigPath is never assigned here; it follows from UncPath.
            Assert.Equal(CONFIG_PATH, UncHelper.ConfigPath);

            Assert.Equal(UncHelper.RES_SUCCESS, UncHelper.ReadConfigInfo());
            Assert.Equal(VM_NAME, UncHelper.VmInfo.VmName);
            Assert.Equal("20240131", UncHelper.VmInfo.Safeset);
            Assert.Equal(VM_PATH, UncHelper.VmInfo.Path);
            Assert.Equal("Nightly", UncHelper.VmInfo.Task);

            // This config has a four-character safeset and drops the path's trailing backslash,
            // and the read reports the wrong-format code.
            WriteConfig("2024", VM_PATH);
            Assert.Equal(UncHelper.RES_ERR_CFG_WRONG_FMT, UncHelper.ReadConfigInfo());

            // A missing file gives its own code, distinct from a malformed one.
            File.Delete(CONFIG_PATH);
            Assert.Equal(UncHelper.RES_ERR_CFG_NOT_FOUND, UncHelper.ReadConfigInfo());
        }

        [Fact]
        public void ConnectOpensShareFolderOfConfig()
        {
            OpenShare();

            // Connect succeeded moments ago, so this failure shows that it checks the share folder
            // on each call.
            Directory.Delete(SHARE_FOLDER);
            Assert.Equal(UncHelper.RES_ERR_CON_FAILED, UncHelper.Connect());
        }

        [Fact]
        public void VmdksAreFoundWithoutFlatFiles()
        {
            OpenShare();

            // Both descriptors are removed while the flat file remains, and GetVmdks reports no
            // VMDKs.
            File.Delete(Path.Combine(VM_PATH, "DISK1.VMDK"));
            File.Delete(Path.Combine(VM_PATH, "SUB", "DISK2.VMDK"));
            Assert.Equal(UncHelper.RES_ERR_NO_VMDKS, UncHelper.GetVmdks());

            // A missing VM folder counts as a connection failure, not as "no VMDKs".
            Directory.Delete(VM_PATH, true);
            Assert.Equal(UncHelper.RES_ERR_CON_FAILED, UncHelper.GetVmdks());
        }

        [Fact]
        public void PartitionsAreBoundMountedAndReleased()
        {
            OpenShare();

            Assert.Equal(new List<string> { "Partition 1", "Partition 2" }, UncHelper.GetVmdkPartitions());

            List<string> drives = UncHelper.GetDrives();
            // Bindings go from drive to partition and need not follow partition order: the first
            // drive takes Partition 2, and GetBindings must return the same pairs.
            Dictionary<string, string> binds = new Dictionary<string, string>
            {
                { drives[0], "Partition 2" },
                { drives[1], "Partition 1" }
            };
            UncHelper.SetBindings(binds);
            Assert.Equal(binds, UncHelper.GetBindings());

            Assert.True(UncHelper.Mount());
            Assert.True(UncHelper.Unmount());
            // After Mount and Unmount succeed, both closing calls are expected to return false.
            Assert.False(UncHelper.CloseDiskSet());
            Assert.False(UncHelper.DisposeLib());
        }

        [Fact]
        public void PartitionsAreNullWhenDiskCannotBeOpened()
        {
            OpenShare();

            // Removing a descriptor after GetVmdks found it makes partition reading fail, and the
            // failure surfaces as null, the value MainWindow checks.
            File.Delete(Path.Combine(VM_PATH, "SUB", "DISK2.VMDK"));
            Assert.Null(UncHelper.GetVmdkPartitions());
        }

        [Fact]
        public void ValidationRules()
        {
            // An octet of 256, the mount share in place of share, and an 11-character last segment
            // are each rejected.
            Assert.True(UncHelper.ValidateUncPath(UNC_PATH));
            Assert.False(UncHelper.ValidateUncPath(@"\\127.0.0.256\share\ABCDEF123456"));
            Assert.False(UncHelper.ValidateUncPath(@"\\127.0.0.1\mount\ABCDEF123456"));
            Assert.False(UncHelper.ValidateUncPath(@"\\127.0.0.1\share\ABCDEF12345"));

            // Case is ignored, but one extra character is rejected.
            Assert.True(UncHelper.ValidateVmName(VM_NAME.ToLower()));
            Assert.False(UncHelper.ValidateVmName(VM_NAME + "0"));

            // An eight-character safeset passes and seven characters fail.
            Assert.True(UncHelper.ValidateSafeset("20240131"));
            Assert.False(UncHelper.ValidateSafeset("2024013"));

            // The path must end in a backslash, sit on the mount share and contain the $VSPHERE$
            // segment.
            Assert.True(UncHelper.ValidatePath(VM_PATH + @"\"));
            Assert.False(UncHelper.ValidatePath(@"\\127.0.0.1\share\ABCDEF123456\$VSPHERE$\" + VM_NAME));
            Assert.False(UncHelper.ValidatePath(@"\\127.0.0.1\mount\ABCDEF123456\" + VM_NAME));

            Assert.True(UncHelper.ValidateUsername("user"));
            // Empty user names and tasks fail, as does a null password.
            Assert.False(UncHelper.ValidateUsername(""));
            Assert.True(UncHelper.ValidatePass("pass"));
            Assert.False(UncHelper.ValidatePass(null));
            Assert.True(UncHelper.ValidateTask("Nightly"));
            Assert.False(UncHelper.ValidateTask(""));
        }
    }
}
