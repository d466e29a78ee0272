/*
 * Builds a manifest in memory as File elements and then saves it as XML. An instance is filled
 * either from chosen folders and name patterns or, through dump_all, from every file under a mount
 * point. The static entry points save the result at the manifest path for the DELLSUPPORT or ESP
 * label.
 */
namespace PrisaRix
{
    using System.Collections.Generic;
    using System.IO;
    using System.Xml.Linq;
    using TorritixExcaliburShare;
    using utilities;

    // A manifest: the files of a scanned root, each with its path relative to the root and its MD5.
    public class ManifestDumper
    {
        XElement _files = new XElement("Manifest");

        void add_file(string root, string file)
        {
            // Path is file with the root cut off, so file must begin with root: root "D:\mp" and
            // file "D:\mp\EFI\a.efi" store "EFI\a.efi"; TrimStart drops the leading separator.
            _files.Add(new XElement("File",
                new XAttribute("Path", file.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar)),
                new XAttribute("MD5", Utils.GetFileMD5(file))));
        }

        public void gen_filenode_by_Files(string root, Dictionary<string, List<string>> files)
        {
            foreach (var folder in files)
            {
                string dir = Path.Combine(root, folder.Key);
                // A folder that doesn't exist is skipped rather than raising an error.
                if (!Directory.Exists(dir))
                    continue;

                foreach (string name in folder.Value)
                {
                    // Each name is a Directory.GetFiles search pattern matched in dir only, not
                    // its subfolders; a file matched by two patterns is added twice.
                    foreach (string file in Directory.GetFiles(dir, name))
                        add_file(root, file);
                }
            }
        }

        public void dump(string path)
        {
            // Creates the manifest folder if needed; Save replaces any existing file.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            _files.Save(path);
        }

        static void dump_all(string mp, string label)
        {
            ManifestDumper dumper = new ManifestDumper();
            foreach (string file in Directory.GetFiles(mp, "*", SearchOption.AllDirectories))
                dumper.add_file(mp, file);
            dumper.dump(MainOSContents.GetPartLocalManPath(label));
        }

        public static void dump_dellsupport(string mp)
        {
            dump_all(mp, "DELLSUPPORT");
        }

        public static void dump_esp(string mp)
        {
            dump_all(mp, "ESP");
        }
    }
}
