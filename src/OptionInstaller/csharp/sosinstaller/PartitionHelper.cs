/*
 * Runs diskpart scripts to list volumes, assign folder mount points and remove them. find_volume
 * reads the "list volume" table by column positions and gives a volume number and drive letter to
 * the finders and mount helpers. A finder uses an existing drive letter, or else mounts the volume
 * under a temp folder. customize_boot_config finds both partitions, copies EFI files and unmounts
 * both in a finally.
 */
namespace PrisaRix
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text.RegularExpressions;
    using utilities;

    // Finds partitions by volume label and mounts them through Windows' diskpart.
    public static class PartitionHelper
    {
        const string _log_pre = "[PARTITION] ";

        public class PartitionFinder
        {
            readonly string _label;
            readonly string _default_mp;

            /// <summary>
            /// Holds the default mount folder until find runs; afterwards it is either "X:\" or
            /// that folder, and callers build paths and unmount from it.
            /// </summary>
            public string access_path;

            protected PartitionFinder(string label, string default_mp)
            {
                _label = label;
                _default_mp = default_mp;
                access_path = default_mp;
            }

            // the drive's root where the volume has a letter, else the volume mounted at the default folder
            public void find()
            {
                string ltr;
                int volume = find_volume(_label, out ltr);
                // An empty Ltr column means the volume has no letter, so only then is it mounted
                // at the default folder; find_volume throws if no volume has the label.
                if (ltr != string.Empty)
                {
                    access_path = ltr + @":\";
                    return;
                }
                mount(volume, _default_mp);
                access_path = _default_mp;
            }
        }

        public class DellSupportFinder : PartitionFinder
        {
            public static readonly string default_mp_dellsupport = Path.Combine(Path.GetTempPath(), "mp_dellsupport");

            public DellSupportFinder() : base("DELLSUPPORT", default_mp_dellsupport)
            {
            }
        }

        public class ESPFinder : PartitionFinder
        {
            public static readonly string default_mp_esp = Path.Combine(Path.GetTempPath(), "mp_esp");

            public ESPFinder() : base("ESP", default_mp_esp)
            {
            }
        }

        static string run_diskpart(string script)
        {
            // GetTempFileName creates the script file; diskpart reads it through /s, and the
            // finally deletes it even when diskpart fails.
            string script_path = Path.GetTempFileName();
            File.WriteAllText(script_path, script);
            try
            {
                var info = new ProcessStartInfo("diskpart", "/s \"" + script_path + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                };
                using (Process p = Process.Start(info))
                {
                    // Reading all output before WaitForExit keeps a full redirected pipe from
                    // stalling diskpart.
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    // A nonzero exit becomes an exception holding the script and output, so
                    // callers see diskpart errors as throws.
                    if (p.ExitCode != 0)
                        throw new Exception(string.Format("diskpart failed ({0}) on \"{1}\": {2}", p.ExitCode, script, output));
                    return output;
                }
            }
            finally
            {
                File.Delete(script_path);
            }
        }

        static string column(string line, Match col)
        {
            // Rows that end before the column starts give an empty string, for example a volume
            // with no letter; Math.Min clips rows that end inside the column.
            if (line.Length <= col.Index)
                return string.Empty;
            return line.Substring(col.Index, Math.Min(col.Length, line.Length - col.Index)).Trim();
        }

        // reads the Volume ###, Ltr and Label columns of "list volume"
        static int find_volume(string label, out string ltr)
        {
            string[] lines = run_diskpart("list volume").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            int head = Array.FindIndex(lines, l => l.Contains("Volume ###"));
            // The dashes line below the header marks each column's start and width; cols[0] is
            // "Volume ###", cols[1] "Ltr" and cols[2] "Label".
            MatchCollection cols = Regex.Matches(lines[head + 1], "-+");
            for (int i = head + 2; i < lines.Length; i++)
            {
                // The label match ignores case, and the first matching row wins.
                if (string.Equals(column(lines[i], cols[2]), label, StringComparison.OrdinalIgnoreCase))
                {
                    ltr = column(lines[i], cols[1]);
                    // The column reads like "Volume 3"; cutting "Volume" leaves " 3", which
                    // int.Parse accepts with its leading space.
                    return int.Parse(column(lines[i], cols[0]).Substring("Volume".Length));
                }
            }
            throw new Exception("No volume labelled " + label);
        }

        static void mount(int volume, string path)
        {
            LogWrapper.Logger.Info(_log_pre + string.Format("mount volume {0} @ {1}", volume, path));
            // The mount folder must exist before diskpart can assign it.
            Directory.CreateDirectory(path);
            run_diskpart(string.Format("select volume={0}\r\nassign mount={1}\r\n", volume, path));
        }

        static void umount(string path)
        {
            // Drive-letter paths such as "E:\" were used as found rather than mounted by find, so
            // they are left alone.
            if (isDriveletter(path))
                return;

            if (isMounted(path))
            {
                LogWrapper.Logger.Info(_log_pre + "umount " + path);
                // The folder path names both the volume to select and the mount point to remove.
                run_diskpart(string.Format("select volume={0}\r\nremove mount={0}\r\n", path));
            }

            // Directory.Delete without recursion throws if the folder still has contents.
            if (Directory.Exists(path))
                Directory.Delete(path);
        }

        public static void mount_dellsupport(string path)
        {
            mount(find_volume("DELLSUPPORT", out _), path);
        }

        public static void mount_wre(string path)
        {
            mount(find_volume("WINRETOOLS", out _), path);
        }

        public static void umount_dellsupport(string path)
        {
            umount(path);
        }

        public static void umount_wre(string path)
        {
            umount(path);
        }

        public static void umount_esp(string path)
        {
            umount(path);
        }

        public static bool isDriveletter(string path)
        {
            // Matches only "E:" or "E:\"; "E:\x" or a mount folder does not match.
            return Regex.IsMatch(path, @"^[A-Za-z]:\\?$");
        }

        public static bool isMounted(string path)
        {
            // A folder mount point is a reparse point, so this tells a mounted folder from a plain
            // one.
            return Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }

        // copies every file under DELLSUPPORT's EFI folder to the same place on the ESP
        public static void customize_boot_config(DellSupportFinder ds, ESPFinder esp)
        {
            try
            {
                // Both finds run inside the try, so a mount made by the first is still undone if
                // the second throws.
                ds.find();
                esp.find();
                foreach (string file in Directory.GetFiles(Path.Combine(ds.access_path, "EFI"), "*", SearchOption.AllDirectories))
                {
                    // Keeps the path below ds.access_path: "E:\EFI\Boot\x.efi" becomes
                    // "<esp>\EFI\Boot\x.efi", replacing any existing file.
                    Utils.copy_entry(file, Path.Combine(esp.access_path, file.Substring(ds.access_path.Length).TrimStart(Path.DirectorySeparatorChar)));
                }
            }
            finally
            {
                // Unmounting by access_path skips drive letters, so only the folders that find
                // mounted are removed.
                umount_dellsupport(ds.access_path);
                umount_esp(esp.access_path);
            }
        }
    }
}
