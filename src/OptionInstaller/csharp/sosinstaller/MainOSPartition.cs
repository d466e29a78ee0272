/*
 * Turns paths relative to the system drive's root into full paths, and checks whether a relative
 * path resolves inside the Excalibur data folder.
 */
namespace PrisaRix
{
    using System;
    using System.IO;
    using TorritixExcaliburShare;

    public static class MainOSPartition
    {
        // relative paths on MainOS start at the system drive's root
        static readonly string _root = Path.GetPathRoot(MainOSContents.ExcaliburDataFolder);

        public static bool IsVaildMainOSFile(string rel)
        {
            // GetFullPath collapses ".." first, so a path that climbs out of the folder fails; the
            // appended separator rejects siblings such as "Excalibur2" and the folder itself.
            string full = Path.GetFullPath(GetLocalFullPath(rel));
            return full.StartsWith(MainOSContents.ExcaliburDataFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        public static string GetLocalFullPath(string rel)
        {
            return Path.Combine(_root, rel);
        }
    }
}
