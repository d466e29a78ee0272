/*
 * Shared names and locations: a data folder under the machine-wide application data folder, a
 * manifest path built from a label, file and tag names for the WIM scan configuration, and default
 * lists of folders and files to scan. It also holds the registry key and value name that hold the
 * SOS version.
 */
namespace TorritixExcaliburShare
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public static class MainOSContents
    {
        /// <summary>
        /// Resolved once, when the class first initializes; MainOSPartition takes its drive root
        /// from this path, so both follow CommonApplicationData.
        /// </summary>
        public static readonly string ExcaliburDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix", "Excalibur");

        public static string GetPartLocalManPath(string label)
        {
            // Only builds the path, for example label "SOSWIM" gives <data
            // folder>\manifest\SOSWIM.xml; ManifestDumper.dump creates the manifest folder before
            // saving there.
            return Path.Combine(ExcaliburDataFolder, "manifest", label + ".xml");
        }

        // wim scan config: a base64 file beside the TorritixUpda assembly
        public const string strEncryptWimFile = "wimscan.dat";
        public const string strwimFileName = "wimscan.xml";
        public const string strwimcontainer = "container";
        public const string strFilePathTag = "FilePath";
        public const string strFileNameTag = "FileName";
        public const string strSoscontainer = "SOSWIM";
        public const string strWrecontainer = "WREWIM";

        // default scan lists
        public static readonly string SosWimScanPath = Path.Combine("Windows", "System32");
        public static readonly List<string> soswimScanfiles = new List<string>() { "winpeshl.ini", "startnet.cmd" };
        public static readonly string SosWimScanSecondPath = "apps";
        public static readonly List<string> WreScanfiles = new List<string>() { "WinREConfig.xml" };
    }
}

namespace DorviNor
{
    public static class RegistryContents
    {
        /// <summary>
        /// The verbatim string keeps the backslashes literal, so this is one key path under
        /// SOFTWARE.
        /// </summary>
        public const string SOS_HKLM_Regsitry_Entry = @"SOFTWARE\DELL\SARemediation\SOS";
        public const string SOSVersion = "SOSVersion";
    }
}
