/*
 * Exits with code 2 and a usage line unless exactly three arguments are given. Otherwise it builds
 * one install entry that carries the source file's MD5 and passes it to sosinstaller.start, then
 * prints the result file. For each WIM component, it rescans only when that component's manifest
 * is reported expired, and then prints where the manifest is expected.
 */
using System;
using System.IO;
using PrisaRix;
using TorritixExcaliburShare;
using utilities;

// The caller's part: installs one file onto DELLSUPPORT, then rescans the WIM images whose manifests expired.
class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.WriteLine("usage: InstallAndScan.exe <file> <destination on DELLSUPPORT> <result folder>");
            return 2;
        }

        var entry = new sosinstaller.InstallEntry("DELLSUPPORT", args[0], args[1], Utils.GetFileMD5(args[0]), false);
        // InstallResult.xml is the name InstallResultWrapper.Build saves under in a folder;
        // File.ReadAllText on the next lines throws if nothing wrote that file.
        string resultPath = Path.Combine(args[2], "InstallResult.xml");
        Console.WriteLine("start returned " + sosinstaller.start(new[] { entry }, resultPath));
        Console.WriteLine(File.ReadAllText(resultPath));

        if (WimScanner.isManifestExpired(WimScanner.CompID.SOSWIM))
            WimScanner.ScanSosWim();
        Console.WriteLine("SOSWIM manifest: " + MainOSContents.GetPartLocalManPath("SOSWIM"));

        if (WimScanner.isManifestExpired(WimScanner.CompID.WREWIM))
            WimScanner.ScanWreWim();
        Console.WriteLine("WREWIM manifest: " + MainOSContents.GetPartLocalManPath("WREWIM"));
        return 0;
    }
}
