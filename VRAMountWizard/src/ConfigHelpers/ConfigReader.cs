/*
 * Reads the VM name, safeset, path and task from the VMInfo section of an INI file through the
 * Win32 GetPrivateProfileString call. It returns them as a VmInfo only when all four pass
 * UncHelper's validators. A missing file throws FileNotFoundException, while a file with invalid
 * content yields null, so callers can tell the two cases apart.
 */
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.IO;

namespace VRAMountWizard.ConfigHelpers
{
    public static class ConfigReader
    {
        private const string CONFIG_SECTION = "VMInfo";
        private const string CONFIG_VM_NAME = "VMName";
        private const string CONFIG_SAFESET = "Safeset";
        private const string CONFIG_PATH = "Path";
        private const string CONFIG_TASK = "Task";

        public static VmInfo ReadConfigInfo(string configPath)
        {
            if (File.Exists(configPath))
            {
                VmInfo vmInfo = new VmInfo();
                IniFile ini = new IniFile(configPath);
                vmInfo.VmName = ini.IniReadValue(CONFIG_SECTION, CONFIG_VM_NAME);
                vmInfo.Safeset = ini.IniReadValue(CONFIG_SECTION, CONFIG_SAFESET);
                vmInfo.Path = ini.IniReadValue(CONFIG_SECTION, CONFIG_PATH);
                vmInfo.Task = ini.IniReadValue(CONFIG_SECTION, CONFIG_TASK);

                // Checks stop at the first failure; an absent key reads as an empty string, which
                // fails every one of these four checks. Path is checked after the VmInfo setter
                // has removed one trailing backslash.
                if (UncHelper.ValidateVmName(vmInfo.VmName)
                    && UncHelper.ValidatePath(vmInfo.Path)
                    && UncHelper.ValidateSafeset(vmInfo.Safeset)
                    && UncHelper.ValidateTask(vmInfo.Task))
                {
                    return vmInfo;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                throw new FileNotFoundException();
            }
        }
    }

    /// <summary>
    /// Read values from an INI file
    /// </summary>
    public class IniFile
    {
        private readonly string path;

        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileString")]
        private static extern int GetPrivateProfileString(string section, string key, string def, System.Text.StringBuilder retVal, int size, string filePath);
        
        public IniFile(string path)
        {
            this.path = path;
        }

        public string IniReadValue(string section, string key)
        {
            // The buffer and the size passed to the API are both 255 characters, so longer values
            // come back truncated.
            System.Text.StringBuilder temp = new System.Text.StringBuilder(255);
            // The empty default makes a missing section or key return an empty string.
            GetPrivateProfileString(section, key, "", temp, 255, path);
            return temp.ToString();
        }
    }
    
}
