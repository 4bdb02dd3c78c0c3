/*
 * Holds the four values read from a VM config file; the Path setter strips one trailing backslash
 * and the getter returns an empty string instead of null.
 */
using System;
using System.Threading.Tasks;

namespace VRAMountWizard
{
    public class VmInfo
    {
        private string path;

        public string Path
        {
            get { return path ?? ""; }
            set { path = value.EndsWith(@"\") ? value.Substring(0, value.Length - 1) : value; }
        }
        public string VmName { get; set; }
        public string Safeset { get; set; }
        public string Task { get; set; }
    }
}
