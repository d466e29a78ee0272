/*
 * Data shapes for install work: partition kinds, a request for deleting a target, and a result
 * record. InstallResultWrapper writes the result as InstallResult.xml, with one root element, a
 * child element for each field and the program details as attributes.
 */
namespace xmlhelper
{
    // the partitions that install entries name
    public enum PartitionType
    {
        DELLSUPPORT,
        ESP,
        MainOS,
    };

    public class FileNode
    {
        public string TargetPath { get; set; }
    }

    public class BackendFileInfo
    {
        public FileNode FileInfo { get; set; }
    }

    public class DeleteNodeInfo
    {
        public string TargetPath { get; set; }
        public bool IsMirror { get; set; }
        public PartitionType Partition { get; set; }
        public bool IsRegisterKey { get; set; }
        public string Container { get; set; }
    }
}

namespace xmlhelper.Result
{
    using System.IO;
    using System.Xml.Linq;

    public enum InstallResultCode
    {
        INSTALL_SUCCESSFUL,
        INSTALL_NOT_SUCCESSFUL,
        INSTALL_NOT_SUCCESSFUL_MOUNT_FAIL,
        ERR_FILEMD5CHECK_FAIL,
    };

    public class ProgramInfo
    {
        public string Name, Version, Publisher;

        public ProgramInfo(string name, string version, string publisher)
        {
            Name = name;
            Version = version;
            Publisher = publisher;
        }
    }

    public class InstallResultInfo
    {
        public InstallResultCode ResultCode;
        public bool NeedRestart;
        public ProgramInfo ProgInfo;
        public string LogFullPath, FailReason, WarningMessage;

        public InstallResultInfo(InstallResultCode code, bool restart, ProgramInfo programInfo, string logFullPath, string failReason, string warningMessage)
        {
            ResultCode = code;
            NeedRestart = restart;
            ProgInfo = programInfo;
            LogFullPath = logFullPath;
            FailReason = failReason;
            WarningMessage = warningMessage;
        }
    }

    public class InstallResultWrapper
    {
        public void Build(string folder, InstallResultInfo info)
        {
            // Enum and bool values are written as text, such as INSTALL_SUCCESSFUL and true.
            // ProgInfo and its three strings must be non-null, because XAttribute refuses null
            // values, while a null LogFullPath, FailReason or WarningMessage gives an empty
            // element. Save replaces any existing InstallResult.xml in folder.
            new XElement("InstallResult",
                new XElement("ResultCode", info.ResultCode),
                new XElement("NeedRestart", info.NeedRestart),
                new XElement("ProgramInfo",
                    new XAttribute("Name", info.ProgInfo.Name),
                    new XAttribute("Version", info.ProgInfo.Version),
                    new XAttribute("Publisher", info.ProgInfo.Publisher)),
                new XElement("LogFullPath", info.LogFullPath),
                new XElement("FailReason", info.FailReason),
                new XElement("WarningMessage", info.WarningMessage)
            ).Save(Path.Combine(folder, "InstallResult.xml"));
        }
    }
}
