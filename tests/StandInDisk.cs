using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using PrisaRix;
using utilities;
using Xunit;

// the tests share static state and the partitions
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A stand-in disk for stubs/diskpart: one folder a volume, named by its label.
public abstract class StandInDisk : IDisposable
{
    /// <summary>
    /// Fresh random folders for each test instance, removed in Dispose.
    /// </summary>
    protected readonly string Disk = Utils.GenerateRandomTempPath("disk-");
    protected readonly string Work = Utils.GenerateRandomTempPath("work-");

    protected StandInDisk(params string[] labels)
    {
        foreach (string label in labels)
            Directory.CreateDirectory(Path.Combine(Disk, label));
        // The stubs find the volume folders through this variable.
        Environment.SetEnvironmentVariable("STUB_DISK", Disk);
    }

    protected string OnVolume(string label, string rel, string content = null)
    {
        string path = Path.Combine(Disk, label, rel);
        // Without content only the path is returned and nothing is created.
        if (content != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }
        return path;
    }

    // each file of a manifest as path=MD5
    protected static string[] Manifest(string path)
    {
        // Order follows the File elements, so tests comparing arrays also check manifest order.
        return XDocument.Load(path).Root.Elements("File").Select(f => f.Attribute("Path").Value + "=" + f.Attribute("MD5").Value).ToArray();
    }

    public void Dispose()
    {
        Directory.Delete(Disk, true);
        Directory.Delete(Work, true);
        // after every job each partition is unmounted again
        Assert.False(Directory.Exists(PartitionHelper.DellSupportFinder.default_mp_dellsupport));
        Assert.False(Directory.Exists(PartitionHelper.ESPFinder.default_mp_esp));
    }
}
