/*
 * Tests sosinstaller against the folders the base class creates for each volume label. Each test
 * writes source files into Work, then calls start, uninstall, the force scans or
 * try_cust_boot_config. It checks the files on the volume folders, the per-partition local
 * manifests, the registry values and InstallResult.xml.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using Microsoft.Win32;
using PrisaRix;
using TorritixExcaliburShare;
using utilities;
using xmlhelper;
using Xunit;

public class SosInstallerTests : StandInDisk
{
    /// <summary>
    /// Only the DELLSUPPORT and ESP volume folders exist, so MainOS entries have to go to paths on
    /// the running system.
    /// </summary>
    public SosInstallerTests() : base("DELLSUPPORT", "ESP") { }

    /// <summary>
    /// Writes the content to a uniquely named file in Work and records that file's real MD5, so the
    /// entry passes the checksum unless a test overwrites md5.
    /// </summary>
    sosinstaller.InstallEntry Entry(string partition, string dest, string content)
    {
        string src = Path.Combine(Work, Guid.NewGuid().ToString("N"));
        File.WriteAllText(src, content);
        return new sosinstaller.InstallEntry(partition, src, dest, Utils.GetFileMD5(src), false);
    }

    /// <summary>
    /// start is handed result.xml in Work, yet the result code is read from InstallResult.xml in
    /// the same folder. The test expects start to write that file beside the given path.
    /// </summary>
    string Start(bool expected, params sosinstaller.InstallEntry[] entries)
    {
        Assert.Equal(expected, sosinstaller.start(entries, Path.Combine(Work, "result.xml")));
        return XDocument.Load(Path.Combine(Work, "InstallResult.xml")).Root.Element("ResultCode").Value;
    }

    /// <summary>
    /// The value comes back as an object and is compared with the strings "True" and "False".
    /// </summary>
    static object NeedEnable()
    {
        return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DELL\SARemediation\SOSEnabler").GetValue("NeedEnable");
    }

    [Fact]
    public void StartInstallsOnEachPartition()
    {
        // The assembly holding sosinstaller serves as the MainUI.exe payload because it is a real
        // file with a product version. The version check below compares against it.
        string mainUI = typeof(sosinstaller).Assembly.Location;
        var ui = new sosinstaller.InstallEntry("DELLSUPPORT", mainUI, Path.Combine("apps", "bin", "MainUI.exe"), Utils.GetFileMD5(mainUI), false);
        var boot = Entry("ESP", Path.Combine("EFI", "Boot", "bootx64.efi"), "boot");
        // MainOS entries target a path under ExcaliburDataFolder on this machine, not inside a
        // volume folder.
        string mainOSFile = Path.Combine(MainOSContents.ExcaliburDataFolder, "sostest", "main.txt");
        var main = Entry("MainOS", mainOSFile, "main");
        // The tree is removed first so that the values read afterwards come from this run. With
        // false, a missing key does not throw.
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\DELL\SARemediation", false);

        Assert.Equal("INSTALL_SUCCESSFUL", Start(true, ui, boot, main));

        Assert.Equal(ui.md5, Utils.GetFileMD5(OnVolume("DELLSUPPORT", ui.dest)));
        Assert.Equal("boot", File.ReadAllText(OnVolume("ESP", boot.dest)));
        Assert.Equal("main", File.ReadAllText(mainOSFile));
        // The MainOS folder lies outside Disk and Work, so Dispose would not clean it up.
        Directory.Delete(Path.GetDirectoryName(mainOSFile), true);
        // Each partition's manifest lists only that partition's entry as path=MD5. The MainOS file
        // appears in neither.
        Assert.Equal(new[] { ui.dest + "=" + ui.md5 }, Manifest(MainOSContents.GetPartLocalManPath("DELLSUPPORT")));
        Assert.Equal(new[] { boot.dest + "=" + boot.md5 }, Manifest(MainOSContents.GetPartLocalManPath("ESP")));
        Assert.Equal("True", NeedEnable());
        Assert.Equal(FileVersionInfo.GetVersionInfo(mainUI).ProductVersion,
            Registry.LocalMachine.OpenSubKey(DorviNor.RegistryContents.SOS_HKLM_Regsitry_Entry).GetValue(DorviNor.RegistryContents.SOSVersion));
    }

    [Fact]
    public void StartCopiesNothingOnMD5Mismatch()
    {
        var good = Entry("DELLSUPPORT", "good.txt", "good");
        var bad = Entry("ESP", "bad.txt", "bad");
        // The bad entry now claims the hash of "good" while its file holds "bad". The expected
        // outcome is that nothing is copied, not even the good entry.
        bad.md5 = good.md5;
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\DELL\SARemediation", false);

        Start(false, good, bad);

        Assert.False(File.Exists(OnVolume("DELLSUPPORT", "good.txt")));
        Assert.False(File.Exists(OnVolume("ESP", "bad.txt")));
        // On failure NeedEnable must still be written, as "False", because the tree was deleted
        // just above.
        Assert.Equal("False", NeedEnable());
    }

    [Fact]
    public void StartRefusesADestinationOutsideItsPartition()
    {
        // The path "../escaped.txt" would resolve to Disk itself, next to the volume folders. The
        // test checks that nothing is written there.
        Assert.Equal("INSTALL_NOT_SUCCESSFUL", Start(false, Entry("DELLSUPPORT", Path.Combine("..", "escaped.txt"), "x")));
        Assert.False(File.Exists(Path.Combine(Disk, "escaped.txt")));
    }

    [Fact]
    public void StartSkipsAMainOSFileOutsideTheDataFolder()
    {
        string outside = Path.Combine(Work, "outside", "main.txt");
        // start still returns true: a MainOS file outside the data folder is skipped rather than
        // treated as a failure.
        Start(true, Entry("MainOS", outside, "main"));
        Assert.False(File.Exists(outside));
    }

    [Fact]
    public void IsEspFileExist()
    {
        // The relative path is resolved against the ESP volume folder.
        OnVolume("ESP", Path.Combine("EFI", "here.efi"), "x");
        Assert.True(sosinstaller.IsEspFileExist(Path.Combine("EFI", "here.efi")));
        Assert.False(sosinstaller.IsEspFileExist(Path.Combine("EFI", "gone.efi")));
    }

    static DeleteNodeInfo Node(string target, PartitionType partition = PartitionType.DELLSUPPORT, bool mirror = false)
    {
        return new DeleteNodeInfo { TargetPath = target, Partition = partition, IsMirror = mirror };
    }

    [Fact]
    public void UninstallDeletesDellSupportNodes()
    {
        string file = OnVolume("DELLSUPPORT", "old.txt", "x");
        string folder = Path.GetDirectoryName(OnVolume("DELLSUPPORT", Path.Combine("olddir", "sub", "a.txt"), "x"));
        string other = OnVolume("DELLSUPPORT", "esp.txt", "x");
        bool isDeleted;

        // The third node names ESP, so the DELLSUPPORT file with the same name must survive, which
        // shows that the node's Partition picks the volume. A null backend map is accepted when no
        // node is a mirror.
        sosinstaller.uninstall(new List<DeleteNodeInfo> { Node("old.txt"), Node("olddir"), Node("esp.txt", PartitionType.ESP) }, null, out isDeleted);

        Assert.True(isDeleted);
        Assert.False(File.Exists(file));
        // The folder variable is olddir/sub, so its parent is olddir, and the whole olddir tree
        // must be gone.
        Assert.False(Directory.Exists(Path.GetDirectoryName(folder)));
        Assert.True(File.Exists(other));
    }

    [Fact]
    public void UninstallKeepsOnlyTheBackendFilesOfAMirror()
    {
        string keep = OnVolume("DELLSUPPORT", Path.Combine("mirror", "keep.txt"), "x");
        string drop = OnVolume("DELLSUPPORT", Path.Combine("mirror", "drop.txt"), "x");
        string dropDir = Path.GetDirectoryName(OnVolume("DELLSUPPORT", Path.Combine("mirror", "sub", "drop.txt"), "x"));
        // Maps each partition to the files to keep, with paths relative to that volume.
        var backend = new Dictionary<PartitionType, List<BackendFileInfo>>
        {
            { PartitionType.DELLSUPPORT, new List<BackendFileInfo> { new BackendFileInfo { FileInfo = new FileNode { TargetPath = Path.Combine("mirror", "keep.txt") } } } },
        };
        bool isDeleted;

        // The mirror node removes everything under mirror except the files in the backend list,
        // including the nested sub folder.
        sosinstaller.uninstall(new List<DeleteNodeInfo> { Node("mirror", mirror: true) }, backend, out isDeleted);

        Assert.True(File.Exists(keep));
        Assert.False(File.Exists(drop));
        Assert.False(Directory.Exists(dropDir));
    }

    [Fact]
    public void ForceScanWritesTheLocalManifests()
    {
        OnVolume("DELLSUPPORT", Path.Combine("apps", "a.txt"), "a");
        OnVolume("ESP", "e.txt", "e");

        // Each scan writes a manifest of every file on its volume, using paths relative to the
        // volume root. So the ESP entry is plain "e.txt".
        Assert.Equal(sosinstaller.InternalInstallResult.SUCCESS, sosinstaller.force_scan_dellsupport());
        Assert.Equal(sosinstaller.InternalInstallResult.SUCCESS, sosinstaller.force_scan_esp());

        Assert.Equal(new[] { Path.Combine("apps", "a.txt") + "=" + Utils.GetFileMD5(OnVolume("DELLSUPPORT", Path.Combine("apps", "a.txt"))) }, Manifest(MainOSContents.GetPartLocalManPath("DELLSUPPORT")));
        Assert.Equal(new[] { "e.txt=" + Utils.GetFileMD5(OnVolume("ESP", "e.txt")) }, Manifest(MainOSContents.GetPartLocalManPath("ESP")));
    }

    [Fact]
    public void CustomizedBootConfigCopiesEFIOntoTheESP()
    {
        string rel = Path.Combine("EFI", "Dell", "boot.efi");
        OnVolume("DELLSUPPORT", rel, "dell boot");

        // The EFI tree on DELLSUPPORT is copied to the same relative path on ESP.
        Assert.Equal(sosinstaller.InternalInstallResult.SUCCESS, sosinstaller.try_cust_boot_config());

        Assert.Equal("dell boot", File.ReadAllText(OnVolume("ESP", rel)));
    }

    [Fact]
    public void AMissingVolumeFailsTheMount()
    {
        // OnVolume with an empty path returns the ESP folder itself. Deleting it leaves no volume
        // with that label, so mounting fails with MOUNT_FAIL.
        Directory.Delete(OnVolume("ESP", ""));
        Assert.Equal(sosinstaller.InternalInstallResult.MOUNT_FAIL, sosinstaller.force_scan_esp());
    }
}
