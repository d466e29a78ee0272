/*
 * Builds file manifests for chosen files inside two WIM images, sos.wim and winre.wim, each stored
 * on its own partition. ScanSosWim and ScanWreWim mount the partition under the data folder, call
 * GetWimScanFile to fill the shared static SoswimFiles or WrewimFiles dictionary, then hand off to
 * ScanWim, which mounts the image through DismUtils, runs generate_manifest and unmounts again.
 * The dictionaries are cleared and refilled on every GetWimScanFile call, so it must run before
 * ScanWim reads them. isManifestExpired judges a stored manifest by size and age, IsValidPartition
 * checks a partition for key files at a separate mount point, and ExtendScanFiles merges install
 * entries into a scan dictionary.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using utilities;
using Microsoft.Dism;
using System.Reflection;
using TorritixExcaliburShare;

namespace PrisaRix
{
    public class WimScanner
    {
        /// <summary>
        /// SOS and WRE are the values TryMountPartition and TryUnmountPartition act on; every other
        /// value makes both return false.
        /// </summary>
        public enum CompID:int
        {
            ESP = 0,
            SOS,
            WRE,
            SOSWIM,
            WREWIM,
        };

        /// <summary>
        /// Gives each CompID the label passed to MainOSContents.GetPartLocalManPath, so each id has
        /// its own local manifest path; all five values have an entry.
        /// </summary>
        private static readonly Dictionary<CompID, string> _compIDPartLables = new Dictionary<CompID, string>(){
            {CompID.ESP, "ESP"},
            {CompID.SOS, "DELLSUPPORT"},
            {CompID.WRE, "WINRETOOLS"},
            {CompID.SOSWIM, "SOSWIM"},
            {CompID.WREWIM, "WREWIM"},
        };

        /// <summary>
        /// Age limit used by isManifestExpired: seven days, zero hours.
        /// </summary>
        public static readonly TimeSpan ExpireSpan = new TimeSpan(7, 0, 0, 0);

        public static readonly string LocalWimPath = Path.Combine(TorritixExcaliburShare.MainOSContents.ExcaliburDataFolder, "tempwim");
        public static readonly string WreMP = Path.Combine(TorritixExcaliburShare.MainOSContents.ExcaliburDataFolder, "plugin\\winre");
        public static readonly string WreWimRelPath = Path.Combine("recovery", "windowsre", "winre.wim");
        public static readonly string WreWimReadyFullPath = Path.Combine(TorritixExcaliburShare.MainOSContents.ExcaliburDataFolder, @"tempwim\winre_ready.wim");
        public static readonly string WreWimTempFullPath = Path.Combine(TorritixExcaliburShare.MainOSContents.ExcaliburDataFolder, @"tempwim\winre_temp.wim");
        /// <summary>
        /// The date stamp is taken once, when the type is initialized, so a process that runs past
        /// midnight keeps using the earlier day's folder name.
        /// </summary>
        public static readonly string WreWimMP = Path.Combine(TorritixExcaliburShare.MainOSContents.ExcaliburDataFolder, string.Format("plugin\\WreWim-{0}", DateTime.Now.ToString("yyyyMMdd")));

        public static readonly string RecToolsRelPath = Path.Combine("sources", "recovery", "Tools");
        /// <summary>
        /// Keys are directories relative to the image root and values are file names in them. Both
        /// dictionaries are public and mutable, and GetWimScanFile overwrites them.
        /// </summary>
        public static Dictionary<string, List<string>> SoswimFiles = new Dictionary<string, List<string>>();
        public static Dictionary<string, List<string>> WrewimFiles = new Dictionary<string, List<string>>();
        public static readonly string SosMP = Path.Combine(TorritixExcaliburShare.MainOSContents.ExcaliburDataFolder, "plugin\\dellsupport");
        public static readonly string SosWimRelPath = Path.Combine("sources", "sos.wim");
        public static readonly string SosWimReadyFullPath = Path.Combine(TorritixExcaliburShare.MainOSContents.ExcaliburDataFolder, @"tempwim\sos_ready.wim");
        public static readonly string SosWimTempFullPath = Path.Combine(TorritixExcaliburShare.MainOSContents.ExcaliburDataFolder, @"tempwim\sos_temp.wim");
        public static readonly string SosWimMP = Path.Combine(TorritixExcaliburShare.MainOSContents.ExcaliburDataFolder, string.Format("plugin\\SosWim-{0}", DateTime.Now.ToString("yyyyMMdd")));
        /// <summary>
        /// Kept apart from SosMP and WreMP because TryMountPartition recursively deletes whatever
        /// already exists at the path it is given.
        /// </summary>
        public static readonly string valid_check_mp_sos = Path.Combine(TorritixExcaliburShare.MainOSContents.ExcaliburDataFolder, "plugin\\vc-sos");
        public static readonly string valid_check_mp_winre = Path.Combine(TorritixExcaliburShare.MainOSContents.ExcaliburDataFolder, "plugin\\vc-winre");

        /// <summary>
        /// Relative paths that must exist on a mounted partition for IsValidPartition to accept it;
        /// each list holds just that partition's WIM path.
        /// </summary>
        public static readonly List<string> key_files_sos = new List<string>() { SosWimRelPath };
        public static readonly List<string> key_files_winre = new List<string>() { WreWimRelPath };

        public static void onDismProgress(DismProgress progress)
        {
            LogWrapper.Logger.Info(string.Format("{0}%", progress.Current));
        }

        /// <summary>
        /// Falls back to fixed lists from MainOSContents when parsing fails: Sos gets two
        /// directories, the second holding only "*", and Wre gets the recovery Tools directory. The
        /// dictionaries are cleared again because a parse that threw partway may already have added
        /// entries.
        /// </summary>
        public static void GetWimScanFile()
        {
            if (!ParseWimScanFile())
            {
                LogWrapper.Logger.Info("parse config file fail.use default file  for upgrade");
                SoswimFiles.Clear();
                WrewimFiles.Clear();
                SoswimFiles.Add(MainOSContents.SosWimScanPath, MainOSContents.soswimScanfiles);
                SoswimFiles.Add(MainOSContents.SosWimScanSecondPath, new List<string>() {"*"});
                WrewimFiles.Add(WimScanner.RecToolsRelPath, MainOSContents.WreScanfiles);
            }
       
        }

        /// <summary>
        /// Returns true only when the config file exists, decodes, passes
        /// UpdateChecker.verifyManifest and parses without an exception. Any earlier return or
        /// exception yields false, and GetWimScanFile then replaces the dictionaries with defaults.
        /// </summary>
        private static bool ParseWimScanFile()
        {
            bool bRet = false;
            try
            {
                SoswimFiles.Clear();
                WrewimFiles.Clear();
                // The encoded config is looked up beside the executing assembly, not in the data
                // folder.
                string strfileInput = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), MainOSContents.strEncryptWimFile);
                if (!File.Exists(strfileInput))
                {
                    LogWrapper.Logger.Info("wim scan config file not exist! ");
                    return bRet;
                }
                // The decoded copy goes into a freshly generated temp folder; nothing here deletes
                // it afterwards.
                string strfileOut = Path.Combine(Utils.GenerateRandomTempPath("decrypt"), MainOSContents.strwimFileName);
                LogWrapper.Logger.Debug("config file path:" + strfileOut);

                Base64Utils.EncodeOrDecodeBase64File(strfileInput, strfileOut, new FromBase64Transform());
                if (!File.Exists(strfileOut))
                {
                    LogWrapper.Logger.Debug("wim scan file not exist:" + strfileOut);
                    return bRet;
                }

                // The decoded file must pass verifyManifest before any of its XML is read; a
                // failure returns false, which brings in the defaults.
                if (!UpdateChecker.verifyManifest(strfileOut))
                {
                    LogWrapper.Logger.Debug("config file verify fail:" + strfileOut);
                    return bRet;
                }

                XmlDocument doc = new XmlDocument();
                doc.Load(strfileOut);
                // Each file element must carry the container attribute; if it is absent, reading
                // Value throws, and the catch below turns that into false.
                XmlNodeList nodes = doc.GetElementsByTagName("file");
                for (int i = 0; i < nodes.Count; i++)
                {
                    string strContainer = nodes[i].Attributes[MainOSContents.strwimcontainer].Value;
                    LogWrapper.Logger.Debug("strContainer name:" + strContainer);
                    string strFilePath = Utils.SelectSingleNode(nodes[i], MainOSContents.strFilePathTag).InnerText;
                    LogWrapper.Logger.Debug("Filepath:" + strFilePath);
                    string stFileName = Utils.SelectSingleNode(nodes[i], MainOSContents.strFileNameTag).InnerText;
                    LogWrapper.Logger.Debug("file name:" + stFileName);

                    // Entries are grouped by path. For example, two Wre entries with path "a" and
                    // names "x" and "y" give WrewimFiles["a"] = [x, y]. Duplicate names are stored
                    // twice, and containers matching neither constant are ignored.
                    if (strContainer == MainOSContents.strWrecontainer)
                    {
                        if (WrewimFiles.ContainsKey(strFilePath))
                        {
                            WrewimFiles[strFilePath].Add(stFileName);
                        }
                        else
                        {
                            WrewimFiles.Add(strFilePath, new List<string>());
                            WrewimFiles[strFilePath].Add(stFileName);
                        }                   
                    }
                    else if (strContainer == MainOSContents.strSoscontainer)
                    {
                        if (SoswimFiles.ContainsKey(strFilePath))
                        {
                            SoswimFiles[strFilePath].Add(stFileName);
                        }
                        else
                        {
                            SoswimFiles.Add(strFilePath, new List<string>());
                            SoswimFiles[strFilePath].Add(stFileName);
                        }

                    }
                }

                bRet = true;
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("parse config file fail:" + e.ToString());
                return false;
            }

            return bRet;
        }



        /// <summary>
        /// Mount and scan given WIM
        /// </summary>
        public static void ScanWim(CompID comp, string partMP, string wimRelPath, string wimMP, Dictionary<string, List<string>> ScanFiles)
        {
            LogWrapper.Logger.Info(string.Format("ScanWim(): comp={0}, partMP={1}, wimRelPath={2}, wimMP={3}", comp, partMP, wimRelPath, wimMP));
            // wimRelPath is relative to the partition mount point; if the image is missing, the
            // method returns without writing a manifest.
            string wimPath = Path.Combine(partMP, wimRelPath);
            LogWrapper.Logger.Info(string.Format("wimPath={0}", wimPath));
            if (!File.Exists(wimPath))
            {
                LogWrapper.Logger.Info(string.Format("Path not exist: {0}", wimPath));
                return;
            }

            // Check mp for wim
            if (Directory.Exists(wimMP))
            {
                // A folder left at the date-stamped mount point, for example by an earlier run
                // that day, is unmounted first. A failure is only logged, and the mount below is
                // still attempted.
                LogWrapper.Logger.Info(string.Format("{0} already exist, try unmount", wimMP));

                // Try to unmount the dir if exists
                if (!DismUtils.Instance.UnmountImage(wimMP, false, null, null))
                {
                    LogWrapper.Logger.Error("Failed to unmount WIM");
                }
            }

            // Mount given wim to a new MP
            if (!DismUtils.Instance.MountImage(wimPath, wimMP, true, 1, null, null))
            {
                // The leftover mount folder is removed recursively so the next attempt does not
                // find a stale directory.
                LogWrapper.Logger.Error(string.Format("Failed to mount wim:{0}", wimPath));
                if (Directory.Exists(wimMP))
                {
                    Directory.Delete(wimMP, true);
                }
                return;
            }

            if (!Directory.Exists(wimMP))
            {
                LogWrapper.Logger.Error(string.Format("{0} not exist, scanning aborted", wimMP));
                return;
            }

            // Start scanning
            try
            {
                LogWrapper.Logger.Info(string.Format("Start {0} scanning @ {1}", comp, wimMP));
                // Exceptions from manifest generation are caught here so the unmount below still
                // runs.
                generate_manifest(comp, wimMP, ScanFiles);
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error(string.Format("Exception on generating WIM manifest:{0}", e.Message));
            }

            // The else branch runs only when the folder exists and the unmount succeeded, so the
            // emptied mount folder is deleted only after a good unmount.
            if (Directory.Exists(wimMP) && (!DismUtils.Instance.UnmountImage(wimMP, false, null, null)))
            {
                LogWrapper.Logger.Error("Failed to unmount WIM");
            }
            else if (Directory.Exists(wimMP))
            {
                Directory.Delete(wimMP);
            }
        }

        /// <summary>
        /// Order matters: mount the partition, load the scan list, scan the image, unmount. The
        /// partition unmount runs even when ScanWim returned early, and the WREWIM id selects the
        /// manifest label.
        /// </summary>
        public static void ScanWreWim() {

            LogWrapper.Logger.Info("ScanWinreWim()");

            // Mount partition
            CompID comp = CompID.WRE;
            string part = WreMP;
            if (!TryMountPartition(comp, part))
            {
                LogWrapper.Logger.Info(string.Format("Mount partition {0} failed", comp));
                return;
            }
            // The scan list is loaded only after the mount has succeeded.
            GetWimScanFile();
            // Scan wim
            ScanWim(CompID.WREWIM, WreMP, WreWimRelPath, WreWimMP, WrewimFiles);

            // Unmount partition
            bool umret = TryUnmountPartition(comp, part);
            LogWrapper.Logger.Info(string.Format("Unmount {0}: ret={1}", comp, umret));
        }

        /// <summary>
        /// Same sequence as ScanWreWim, using the Sos partition, sos.wim path, Sos mount points and
        /// SoswimFiles, with SOSWIM selecting the manifest label.
        /// </summary>
        public static void ScanSosWim() {

            LogWrapper.Logger.Info("ScanSosWim()");

            // Mount partition
            CompID comp = CompID.SOS;
            string part = SosMP;
            if (!TryMountPartition(comp, part))
            {
                LogWrapper.Logger.Info(string.Format("Mount partition {0} failed", comp));
                return;
            }
            GetWimScanFile();
            // Scan wim
            ScanWim(CompID.SOSWIM, SosMP, SosWimRelPath, SosWimMP, SoswimFiles);

            // Unmount partition
            bool umret = TryUnmountPartition(comp, part);
            LogWrapper.Logger.Info(string.Format("Unmount {0}: ret={1}", comp, umret));
        }

        /// <summary>
        /// Returns false only when the manifest exists, is at most 10,000,000 bytes and was last
        /// written less than ExpireSpan ago. For example, a 2 MB file written three days ago gives
        /// false, while one written eight days ago gives true. A missing file, an oversized file or
        /// any exception leaves expired as true.
        /// </summary>
        public static bool isManifestExpired(WimScanner.CompID comp)
        {
            LogWrapper.Logger.Debug(string.Format("isCheckExpired(): {0}", comp));

            LogWrapper.Logger.FatalIf(_compIDPartLables.ContainsKey(comp),
                "isManifestExpired() Coding miss! Invalid CompID:" + comp);

            string manPath = MainOSContents.GetPartLocalManPath(_compIDPartLables[comp]);

            bool expired = true;
            long fileLength = 0;

            try
            {
                if (!File.Exists(manPath))
                {
                    LogWrapper.Logger.Info("isManifestExpired file doesn't exist. Path:" + manPath);
                }
                else
                {
                    FileInfo fileInfo = new FileInfo(manPath);
                    fileLength = fileInfo.Length;
                    // Files above 10,000,000 bytes are treated as corrupted and deleted. They
                    // count as expired even if the delete fails.
                    if (10000000L < fileLength)
                    {
                        LogWrapper.Logger.Fatal("isManifestExpired Local manifest size is abnormal, might be corrupted! File:" + manPath + ", length:" + fileLength);
                        try
                        {
                            File.Delete(manPath);
                            LogWrapper.Logger.Info("isManifestExpired Corrupted local manifest was removed. File:" + manPath + ", length:" + fileLength);
                        }
                        catch (Exception e)
                        {
                            LogWrapper.Logger.Error("isManifestExpired Failed to remove corrupted local manifest! File:" + manPath + ", length:" + fileLength + ", Exception:" + e);
                        }
                    }
                    else
                    {
                        LogWrapper.Logger.Debug("isManifestExpired local manifest's size is correct. Path:" + manPath + ", length:" + fileLength);
                        // Both times are local, so the comparison stays in one clock.
                        TimeSpan timeDiff = DateTime.Now - fileInfo.LastWriteTime;
                        if (timeDiff < ExpireSpan) { expired = false; }
                        else
                        {
                            LogWrapper.Logger.Info("isManifestExpired file is too old! Path:" + manPath + ", timeDiff:" + timeDiff);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error(string.Format(
                    "isManifestExpired Exception on checking manifest expiration: {0}", e.Message));
            }

            LogWrapper.Logger.Debug("isManifestExpired exit. Path:" + manPath + ", expired:" + expired);
            return expired;
        }

        
        /// <summary>
        /// Mounts the partition at its validation mount point, checks each key file and unmounts.
        /// Returns true only when the mount succeeded and every key file was found; the unmount
        /// result is logged only. Any id other than SOS takes the winre point and files, so ESP
        /// falls to TryMountPartition, which returns false for it.
        /// </summary>
        public static bool IsValidPartition(CompID partitionID)
        {
            LogWrapper.Logger.Info("IsValidPartition partition:" + partitionID);

            string vcMountPoint;
            List<string> keyFiles;

            if (partitionID == CompID.SOS)
            {
                vcMountPoint = valid_check_mp_sos;
                keyFiles = key_files_sos;
            }
            else
            {
                vcMountPoint = valid_check_mp_winre;
                keyFiles = key_files_winre;
            }
            bool result = false;
            bool isMountedValid = TryMountPartition(partitionID, vcMountPoint);
            if (!isMountedValid)
            {
                LogWrapper.Logger.Error(string.Format("IsValidPartition Mount partition {0} failed", partitionID));
            }
            else
            {
                LogWrapper.Logger.Debug(string.Format(
                    "IsValidPartition mount partition {0} succeeded. MountPoint:{1}", partitionID, vcMountPoint));

                // Validate partition with key files
                string keyFilePath;
                foreach (string keyFileRelPath in keyFiles)
                {
                    keyFilePath = Path.Combine(vcMountPoint, keyFileRelPath);
                    if (!File.Exists(keyFilePath))
                    {
                        LogWrapper.Logger.Error(string.Format(
                            "IsValidPartition Key file {0} wasn't found for partition {1} !", keyFilePath, partitionID));
                        // The mount flag is reused to carry the key-file result, and the loop
                        // stops at the first missing file.
                        isMountedValid = false;
                        break;
                    }
                }
                // The unmount runs whether or not the key files were found.
                result = TryUnmountPartition(partitionID, vcMountPoint);
            }
            LogWrapper.Logger.Info(string.Format(
                "IsValidPartition return PartID:{0}, success:{1}, unmountRet:{2}", partitionID, isMountedValid, result));
            return isMountedValid;
        }

        /// <summary>
        /// Writes the manifest to the label's local path, or to filePath when that is not blank. If
        /// the mount point is missing, dump still runs with no file nodes gathered from the image.
        /// </summary>
        public static void generate_manifest(CompID comp, string strMountPoint, Dictionary<string, List<string>> files, string filePath = null)
        {
            LogWrapper.Logger.Info(string.Format("generate_manifest(): {0} @ {1}", comp, strMountPoint));
            
            LogWrapper.Logger.FatalIf(_compIDPartLables.ContainsKey(comp),
                "generate_manifest() Coding miss! Invalid CompID:" + comp);

            string manPath = MainOSContents.GetPartLocalManPath(_compIDPartLables[comp]);

            if (!string.IsNullOrWhiteSpace(filePath))
            {
                manPath = filePath;
            }
            
            ManifestDumper dumper = new ManifestDumper();

            if (Directory.Exists(strMountPoint))
            {
                // Only the directories and names listed in files are gathered from below the mount
                // point.
                dumper.gen_filenode_by_Files(strMountPoint, files);
            }
            
            dumper.dump(manPath);
        }

        /// <summary>
        /// Mount given partition
        /// </summary>
        public static bool TryMountPartition(CompID part, string path)
        {
            LogWrapper.Logger.Info(string.Format(
                "Try to mount {0} @ {1}", part, path));

            // Any existing folder at path is deleted recursively before mounting. Exceptions from
            // the delete or the mount are logged and give false.
            bool result = false;
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                // Only SOS and WRE are handled; other ids fall through and leave result false.
                switch (part)
                {
                    case CompID.SOS:
                        PartitionHelper.mount_dellsupport(path);
                        result = true;
                        break;
                    case CompID.WRE:
                        PartitionHelper.mount_wre(path);
                        result = true;
                        break;
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error(string.Format(
                    "Exception on mounting {0}: {1}", part, e.Message));
            }

            return result;
        }

        /// <summary>
        /// Unmount given partition
        /// </summary>
        public static bool TryUnmountPartition(CompID part, string path)
        {
            LogWrapper.Logger.Info(string.Format(
                "Try to unmount {0} @ {1}", part, path));

            bool result = false;
            try
            {
                // A missing mount folder counts as already unmounted: true is returned without
                // calling PartitionHelper.
                if (!Directory.Exists(path))
                {
                    return true;
                }
                // As with mounting, ids other than SOS and WRE return false.
                switch (part)
                {
                    case CompID.SOS:
                        PartitionHelper.umount_dellsupport(path);
                        result = true;
                        break;
                    case CompID.WRE:
                        PartitionHelper.umount_wre(path);
                        result = true;
                        break;
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error(string.Format(
                    "Exception on unmounting {0}: {1}", part, e.Message));
            }

            return result;
        }
        
        /// <summary>
        /// This function will add the destination directory and file name of each
        /// non-driver install entry to fixedFiles. A directory whose only entry is "*"
        /// is left as it is.
        /// </summary>
        /// <param name="fixedFiles">files need be scan</param>
        /// <param name="install_entries">install entry, normal get file to path</param>
        public static void ExtendScanFiles(Dictionary<string, List<string>> fixedFiles, sosinstaller.InstallEntry[] install_entries)
        {
            string strdest;
            string strfileName;

            // A null or empty array leaves fixedFiles unchanged.
            if (null == install_entries ||
                0 == install_entries.Length)
            {
                return;
            }

            foreach (var entry in install_entries)
            {
                // Driver-injection entries are skipped; only plain file copies extend the scan
                // list.
                if (!entry.DriverInject)
                {
                    // For example, dest "\sources\x\a.dll" gives directory "sources\x" once the
                    // leading separator is stripped, and name "a.dll". The stripped form matches
                    // the relative keys used in the dictionaries.
                    strdest = Path.GetDirectoryName(entry.dest);
                    if (strdest.StartsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        strdest = strdest.Substring(1);
                    }
                    strfileName = Path.GetFileName(entry.dest);
                    // Matching is case-insensitive, so "Sources\X" merges into an existing
                    // "sources\x" key instead of adding a second key; the first matching key is
                    // used.
                    if (fixedFiles.Keys.Where(x => string.Equals(strdest, x, StringComparison.CurrentCultureIgnoreCase)).Count() > 0)
                    {
                        string existingDir = fixedFiles.Keys.Where(x => string.Equals(strdest, x, StringComparison.CurrentCultureIgnoreCase)).First();
                        // The name is added only when it is not already listed, ignoring case, and
                        // the list is not exactly ["*"]. So ["a.dll"] plus "b.dll" becomes both
                        // names, while ["*"] stays as it is.
                        if (0 >= fixedFiles[existingDir].Where(x => string.Equals(strfileName, x, StringComparison.CurrentCultureIgnoreCase)).Count())
                        {
                            if (1 != fixedFiles[existingDir].Count || !fixedFiles[existingDir].First().Equals("*"))
                            {
                                fixedFiles[existingDir].Add(strfileName);
                            }
                        }
                    }
                    else
                    {
                        // An unknown directory gets a new key holding just this file name.
                        fixedFiles.Add(strdest, new List<string>{ strfileName });
                    }
                }
            }
        }

    }
}
