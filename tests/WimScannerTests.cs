/*
 * Tests WimScanner against WIM images that wimlib-imagex captures into the DELLSUPPORT and
 * WINRETOOLS volume folders. Scans mount the partition and then the image, write a path=MD5
 * manifest, and unmount both again. Other tests cover signed scan configs, manifest expiry,
 * partition checks, extending the scan list and manifest generation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;
using PrisaRix;
using TorritixExcaliburShare;
using utilities;
using Xunit;

public class WimScannerTests : StandInDisk
{
    public WimScannerTests() : base("DELLSUPPORT", "WINRETOOLS")
    {
        // Manifests left by earlier tests would make the expiry checks report not expired.
        File.Delete(MainOSContents.GetPartLocalManPath("SOSWIM"));
        File.Delete(MainOSContents.GetPartLocalManPath("WREWIM"));
    }

    // captures the files (relative path, content) into a WIM image at rel on the volume
    void Image(string label, string rel, params string[] files)
    {
        string tree = Path.Combine(Work, "tree-" + label);
        // The arguments come in pairs, a relative path followed by its content. An odd count would
        // index past the end of the array.
        for (int i = 0; i < files.Length; i += 2)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(tree, files[i])));
            File.WriteAllText(Path.Combine(tree, files[i]), files[i + 1]);
        }
        string wim = OnVolume(label, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(wim));
        // Standard output is drained before WaitForExit so the child cannot block on a full pipe.
        using (var p = Process.Start(new ProcessStartInfo("wimlib-imagex", string.Format("capture \"{0}\" \"{1}\"", tree, wim)) { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }
    }

    /// <summary>
    /// Produces uppercase hex without dashes from the UTF-8 bytes, the format the manifests hold.
    /// </summary>
    static string Md5Of(string content)
    {
        using (var md5 = MD5.Create())
            return BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(content))).Replace("-", "");
    }

    [Fact]
    public void ScanSosWimListsTheDefaultScanListFiles()
    {
        // Of the four files, only winpeshl.ini and apps/ui.exe are expected. So other.dll in
        // System32 and the nested apps/sub/deep.txt fall outside the default scan list.
        Image("DELLSUPPORT", Path.Combine("sources", "sos.wim"),
            Path.Combine("Windows", "System32", "winpeshl.ini"), "shell",
            Path.Combine("Windows", "System32", "other.dll"), "other",
            Path.Combine("apps", "ui.exe"), "ui",
            Path.Combine("apps", "sub", "deep.txt"), "deep");

        WimScanner.ScanSosWim();

        Assert.Equal(new[]
        {
            Path.Combine("Windows", "System32", "winpeshl.ini") + "=" + Md5Of("shell"),
            Path.Combine("apps", "ui.exe") + "=" + Md5Of("ui"),
        }, Manifest(MainOSContents.GetPartLocalManPath("SOSWIM")));
        // Both mount folders must be gone, and the image file itself must be left in place.
        Assert.False(Directory.Exists(WimScanner.SosMP));
        Assert.False(Directory.Exists(WimScanner.SosWimMP));
        Assert.True(File.Exists(OnVolume("DELLSUPPORT", Path.Combine("sources", "sos.wim"))));

        // an image that fails to unmount (a file in it can't go) keeps its folder, and the partition is unmounted
        string inUse = Path.Combine(WimScanner.SosWimMP, "in-use");
        // An immutable file (chattr +i) in the image folder makes the unmount's file deletion
        // throw. The scan must still unmount the partition while the file stays behind.
        Directory.CreateDirectory(WimScanner.SosWimMP);
        File.WriteAllText(inUse, "");
        Process.Start("chattr", "+i \"" + inUse + "\"").WaitForExit();
        try
        {
            WimScanner.ScanSosWim();
            Assert.False(Directory.Exists(WimScanner.SosMP));
            Assert.True(File.Exists(inUse));
        }
        finally
        {
            // The flag is cleared first, otherwise the Directory.Delete below would fail and later
            // tests would find the folder still there.
            Process.Start("chattr", "-i \"" + inUse + "\"").WaitForExit();
            Directory.Delete(WimScanner.SosWimMP, true);
        }
    }

    [Fact]
    public void ScanWreWimListsTheDefaultScanListFiles()
    {
        string config = Path.Combine("sources", "recovery", "Tools", "WinREConfig.xml");
        Image("WINRETOOLS", Path.Combine("recovery", "windowsre", "winre.wim"), config, "<config/>");

        WimScanner.ScanWreWim();

        Assert.Equal(new[] { config + "=" + Md5Of("<config/>") },
            Manifest(MainOSContents.GetPartLocalManPath("WREWIM")));
        Assert.False(Directory.Exists(WimScanner.WreMP));
        Assert.False(Directory.Exists(WimScanner.WreWimMP));
    }

    // writes wimscan.dat beside the assembly: a scan config signed with the key, base64 encoded
    static string WriteConfig(RSA key, Func<string, string> tamper)
    {
        // Signs the whole document (reference "") with an enveloped transform and puts the public
        // key into KeyInfo. The tamper function runs on the signed text before it is
        // base64-encoded into strEncryptWimFile.
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml("<wimscan><file container=\"SOSWIM\"><FilePath>custom</FilePath><FileName>c.txt</FileName></file></wimscan>");
        var signed = new SignedXml(doc) { SigningKey = key };
        var reference = new Reference("");
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        signed.AddReference(reference);
        signed.KeyInfo.AddClause(new RSAKeyValue(key));
        signed.ComputeSignature();
        doc.DocumentElement.AppendChild(doc.ImportNode(signed.GetXml(), true));

        string path = Path.Combine(Path.GetDirectoryName(typeof(WimScanner).Assembly.Location), MainOSContents.strEncryptWimFile);
        File.WriteAllText(path, Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(tamper(doc.OuterXml))));
        return path;
    }

    [Fact]
    public void TheScanConfigIsReadOnlyWhenItsSignatureChecks()
    {
        // Only the public half is written to the key file, since ToXmlString(false) leaves out the
        // private parameters.
        var trusted = new RSACryptoServiceProvider(2048);
        string keyFile = Path.Combine(Path.GetDirectoryName(typeof(WimScanner).Assembly.Location), UpdateChecker.strTrustedKeyFile);
        File.WriteAllText(keyFile, trusted.ToXmlString(false));
        string config = WriteConfig(trusted, xml => xml);
        try
        {
            WimScanner.GetWimScanFile();
            // A valid config replaces the SOSWIM list with its single entry. Having no WREWIM file
            // element, it leaves the WREWIM list empty.
            Assert.Equal(new[] { "custom" }, WimScanner.SoswimFiles.Keys);
            Assert.Equal(new[] { "c.txt" }, WimScanner.SoswimFiles["custom"]);
            Assert.Empty(WimScanner.WrewimFiles);

            // Changing c.txt to d.txt after signing breaks the digest, so the default lists come
            // back.
            WriteConfig(trusted, xml => xml.Replace("c.txt", "d.txt"));
            WimScanner.GetWimScanFile();
            Assert.Equal(new[] { MainOSContents.SosWimScanPath, MainOSContents.SosWimScanSecondPath }, WimScanner.SoswimFiles.Keys);
            Assert.Equal(new[] { WimScanner.RecToolsRelPath }, WimScanner.WrewimFiles.Keys);

            // signed with another key, which its KeyInfo carries
            WriteConfig(new RSACryptoServiceProvider(2048), xml => xml);
            // The key inside KeyInfo is not trusted, so the defaults stay in effect.
            WimScanner.GetWimScanFile();
            Assert.Equal(new[] { MainOSContents.SosWimScanPath, MainOSContents.SosWimScanSecondPath }, WimScanner.SoswimFiles.Keys);
        }
        finally
        {
            // Both files are removed so that other tests scan with the default lists.
            File.Delete(config);
            File.Delete(keyFile);
        }
    }

    [Fact]
    public void IsManifestExpired()
    {
        string man = MainOSContents.GetPartLocalManPath("SOSWIM");
        // A missing manifest counts as expired.
        Assert.True(WimScanner.isManifestExpired(WimScanner.CompID.SOSWIM));

        // A freshly dumped manifest, with no files in it, is not expired.
        new ManifestDumper().dump(man);
        Assert.False(WimScanner.isManifestExpired(WimScanner.CompID.SOSWIM));

        // Setting the modification time back by ExpireSpan plus one minute makes it expired.
        File.SetLastWriteTime(man, DateTime.Now - WimScanner.ExpireSpan - TimeSpan.FromMinutes(1));
        Assert.True(WimScanner.isManifestExpired(WimScanner.CompID.SOSWIM));

        // A file of 10,000,001 bytes is reported expired and then deleted.
        File.WriteAllBytes(man, new byte[10000001]);
        Assert.True(WimScanner.isManifestExpired(WimScanner.CompID.SOSWIM));
        Assert.False(File.Exists(man));
    }

    [Fact]
    public void TheInstallersManifestsAreTheOnesCheckedForExpiry()
    {
        // The constructor did not create an ESP folder, and the ESP scan needs one.
        Directory.CreateDirectory(OnVolume("ESP", ""));
        File.Delete(MainOSContents.GetPartLocalManPath("DELLSUPPORT"));
        File.Delete(MainOSContents.GetPartLocalManPath("ESP"));
        Assert.True(WimScanner.isManifestExpired(WimScanner.CompID.SOS));
        Assert.True(WimScanner.isManifestExpired(WimScanner.CompID.ESP));

        // The SOS and ESP IDs read the DELLSUPPORT and ESP local manifests that these force scans
        // write.
        sosinstaller.force_scan_dellsupport();
        sosinstaller.force_scan_esp();

        Assert.False(WimScanner.isManifestExpired(WimScanner.CompID.SOS));
        Assert.False(WimScanner.isManifestExpired(WimScanner.CompID.ESP));
    }

    [Fact]
    public void IsValidPartitionLooksForTheKeyFile()
    {
        // The partition counts as valid only when sources/sos.wim is present. Any content will do,
        // and the check's mount folder is removed afterwards.
        Assert.False(WimScanner.IsValidPartition(WimScanner.CompID.SOS));
        OnVolume("DELLSUPPORT", Path.Combine("sources", "sos.wim"), "wim");
        Assert.True(WimScanner.IsValidPartition(WimScanner.CompID.SOS));
        Assert.False(Directory.Exists(WimScanner.valid_check_mp_sos));
    }

    [Fact]
    public void ExtendScanFilesAddsTheNonDriverDestinations()
    {
        // The root prefix makes each destination absolute from the image root.
        var files = new Dictionary<string, List<string>> { { "apps", new List<string> { "*" } }, { "x", new List<string> { "a" } } };
        string root = Path.DirectorySeparatorChar.ToString();

        // b.txt joins x. X/A matches x/a regardless of case and is not added twice. new.exe is not
        // added because apps already has "*". y/c.txt starts a new key, and the entry flagged true
        // is left out.
        WimScanner.ExtendScanFiles(files, new[]
        {
            new sosinstaller.InstallEntry("SOSWIM", "s", root + Path.Combine("x", "b.txt"), "", false),
            new sosinstaller.InstallEntry("SOSWIM", "s", root + Path.Combine("X", "A"), "", false),
            new sosinstaller.InstallEntry("SOSWIM", "s", root + Path.Combine("apps", "new.exe"), "", false),
            new sosinstaller.InstallEntry("SOSWIM", "s", root + Path.Combine("y", "c.txt"), "", false),
            new sosinstaller.InstallEntry("SOSWIM", "s", root + Path.Combine("z", "d.sys"), "", true),
        });

        Assert.Equal(new[] { "apps", "x", "y" }, files.Keys);
        Assert.Equal(new[] { "*" }, files["apps"]);
        Assert.Equal(new[] { "a", "b.txt" }, files["x"]);
        Assert.Equal(new[] { "c.txt" }, files["y"]);
    }

    [Fact]
    public void GenerateManifestListsTheChosenFiles()
    {
        // a.txt exists but is not listed, and missing.txt is listed but absent. Only b.txt may
        // appear, and the out folder does not exist yet.
        string mp = Path.Combine(Work, "mp");
        Directory.CreateDirectory(Path.Combine(mp, "d"));
        File.WriteAllText(Path.Combine(mp, "d", "a.txt"), "a");
        File.WriteAllText(Path.Combine(mp, "d", "b.txt"), "b");
        string man = Path.Combine(Work, "out", "man.xml");

        WimScanner.generate_manifest(WimScanner.CompID.SOSWIM, mp,
            new Dictionary<string, List<string>> { { "d", new List<string> { "b.txt", "missing.txt" } } }, man);

        Assert.Equal(new[] { Path.Combine("d", "b.txt") + "=" + Md5Of("b") }, Manifest(man));
    }
}
