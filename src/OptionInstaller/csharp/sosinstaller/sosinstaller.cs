/*
 * Copies files listed by install entries onto three targets: a partition found by the DELLSUPPORT
 * finder, the ESP, and the running OS (MainOS). It also keeps per-partition manifests current and
 * can delete nodes from the DELLSUPPORT partition. start runs the whole install in a fixed order.
 * Each partition step mounts through a finder, copies with a containment check, dumps a manifest
 * and unmounts. Static mount-point paths, finders and one shared InstallResultGenerator carry
 * state between steps, so a path is only valid after the matching try_mount_ call. Failures are
 * caught and logged at each step and turned into InternalInstallResult values. The generator keeps
 * the last code and message written, and its report is written at the end of start.
 */
namespace PrisaRix
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Microsoft.Win32;

    using utilities;

    using xmlhelper.Result;
    using xmlhelper;

    public class sosinstaller
    {
        const string _global_log_pref = "[SOSINSTALLER] ";

        /// <summary>
        /// These same finder instances are later handed to PartitionHelper.customize_boot_config,
        /// so whatever their last find() located is what that call sees.
        /// </summary>
        static PartitionHelper.DellSupportFinder _ds_finder = new PartitionHelper.DellSupportFinder();
        static PartitionHelper.ESPFinder _esp_finder = new PartitionHelper.ESPFinder();

        /// <summary>
        /// These start at the finders' default mount points and are replaced by access_path after
        /// each successful find. Every copy, dump, unmount and delete reads the current value.
        /// </summary>
        static string _mp_dellsupport = PartitionHelper.DellSupportFinder.default_mp_dellsupport;
        static string _mp_esp = PartitionHelper.ESPFinder.default_mp_esp;

        /// <summary>
        /// Serializes the partition steps inside start for callers in the same process; the methods
        /// do not take it when called directly.
        /// </summary>
        static object _mutex = new Object();

        /// <summary>
        /// Shared by every call in the process. Setters overwrite, so only the most recent return
        /// code, warning and fail reason survive into the report.
        /// </summary>
        static InstallResultGenerator _gentor = new InstallResultGenerator();

        /// <summary>
        /// 0 is success and every failure is negative. start treats GENERATE_LOCAL_MANIFEST_FAIL as
        /// non-fatal: the files were copied, but the manifest dump failed.
        /// </summary>
        public enum InternalInstallResult
        {
            SUCCESS = 0,
            MOUNT_FAIL = -1,

            INSTALL_DELLSUPPORT_FAIL = -2,
            INSTALL_ESP_FAIL = -3,
            GENERATE_LOCAL_MANIFEST_FAIL = -4,
            SET_SOSENABLE_FLAG_FAIL = -5,

            INSTALL_SOSWIM_FAIL = -6,
            INSTALL_WINREWIM_FAIL = -7,
            INSTALL_MAINOS_FAIL = -8,
        };

        /// <summary>
        /// partition selects the target by case-insensitive name ("DELLSUPPORT", "ESP" or
        /// "MainOS"). dest is a path inside that target, and md5 is checked against src before
        /// anything is copied.
        /// </summary>
        public struct InstallEntry
        {
            public string partition;
            public string src;
            public string dest;
            public string md5;

            public bool DriverInject;

            public InstallEntry(string in_part, string in_src, string in_dest, string in_md5, bool in_driverInject)
            {
                this.partition = in_part;
                this.src = in_src;
                this.dest = in_dest;
                this.md5 = in_md5;
                DriverInject = in_driverInject;
            }

            /// <summary>
            /// Uses culture-aware case-insensitive comparison, matching the filter inside
            /// install_to_mainos.
            /// </summary>
            public bool IsMainOSInstallation()
            {
                return string.Equals(this.partition, "MainOS", StringComparison.CurrentCultureIgnoreCase);
            }
        }
        #region partition manipulation
        /// <summary>
        /// An existing mount-point directory is treated as a stale mount and unmounted first. Then
        /// find() runs, and its access_path becomes the mount point for later steps. Any exception
        /// becomes MOUNT_FAIL.
        /// </summary>
        public static InternalInstallResult try_mount_dellsupport()
        {
            string _log_pre = _global_log_pref + "TRYMOUNT-DELLSUPPORT: ";
            try
            {
                if (Directory.Exists(_mp_dellsupport))
                    try_umount_dellsupport();

                _ds_finder.find();
                _mp_dellsupport = _ds_finder.access_path;
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error(_log_pre + string.Format("{0}\r\n{1}", e.Message, e.StackTrace));
                return InternalInstallResult.MOUNT_FAIL;
            }

            return InternalInstallResult.SUCCESS;
        }

        public static InternalInstallResult try_mount_esp()
        {
            string _log_pre = _global_log_pref + "TRYMOUNT-ESP: ";
            try
            {
                if (Directory.Exists(_mp_esp))
                    try_umount_esp();

                _esp_finder.find();
                _mp_esp = _esp_finder.access_path;
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Fatal(_log_pre + string.Format("{0}\r\n{1}", e.Message, e.StackTrace));
                return InternalInstallResult.MOUNT_FAIL;
            }

            return InternalInstallResult.SUCCESS;
        }

        /// <summary>
        /// Never throws. If unmounting fails, the mount-point directory is handed to
        /// FileUtils.DeleteDirQuietly and the error is logged.
        /// </summary>
        public static void try_umount_dellsupport()
        {
            try
            {
                PartitionHelper.umount_dellsupport(_mp_dellsupport);
            }
            catch (Exception e)
            {
                FileUtils.DeleteDirQuietly(_mp_dellsupport, true);
                LogWrapper.Logger.Fatal(_global_log_pref + string.Format("UMOUNT-FAIL: {0}\r\n{1}", e.Message, e.StackTrace));
            }
        }

        public static void try_umount_esp()
        {
            try
            {
                PartitionHelper.umount_esp(_mp_esp);
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Fatal(_global_log_pref + string.Format("UMOUNT-FAIL: {0}\r\n{1}", e.Message, e.StackTrace));
                FileUtils.DeleteDirQuietly(_mp_esp, true);
            }
        }

        /// <summary>
        /// A failed dump is recorded only as a warning, not as a return code, and reported as
        /// GENERATE_LOCAL_MANIFEST_FAIL so that start can continue.
        /// </summary>
        public static InternalInstallResult try_dump_esp()
        {
            InternalInstallResult res = InternalInstallResult.SUCCESS;
            string _log_pre = _global_log_pref + "TRYDUMP-ESP: ";
            try
            {
                ManifestDumper.dump_esp(_mp_esp);
            }
            catch (Exception e)
            {
                res = InternalInstallResult.GENERATE_LOCAL_MANIFEST_FAIL;
                _gentor.add_warning_message(_log_pre + res.ToString());
                LogWrapper.Logger.Warn(string.Format("{0} {1}\r\n{2}", _log_pre, e.Message, e.StackTrace));
            }
            return res;
        }

        public static InternalInstallResult try_dump_dellsupport()
        {
            InternalInstallResult res = InternalInstallResult.SUCCESS;
            string _log_pre = _global_log_pref + "TRYDUMP-DELLSUPPORT: ";
            try
            {
                ManifestDumper.dump_dellsupport(_mp_dellsupport);
            }
            catch (Exception e)
            {
                res = InternalInstallResult.GENERATE_LOCAL_MANIFEST_FAIL;
                _gentor.add_warning_message(_log_pre + res.ToString());
                LogWrapper.Logger.Warn(string.Format("{0} {1}\r\n{2}", _log_pre, e.Message, e.StackTrace));
            }
            return res;
        }

        /// <summary>
        /// Runs a standalone mount, dump and unmount to rebuild the manifest when no entry targets
        /// this partition. If the mount fails, it still unmounts to clear any partial mount and
        /// returns MOUNT_FAIL.
        /// </summary>
        public static InternalInstallResult force_scan_dellsupport()
        {
            InternalInstallResult res = InternalInstallResult.SUCCESS;
            string _log_pre = _global_log_pref + "FORCE-SCAN-DELLSUPPORT: ";
            LogWrapper.Logger.Info(_log_pre + "begin");

            res = try_mount_dellsupport();
            if (res != InternalInstallResult.SUCCESS)
            {
                try_umount_dellsupport();
                return res;
            }

            res = try_dump_dellsupport();
            try_umount_dellsupport();

            LogWrapper.Logger.Info(_log_pre + "end");

            return res;
        }

        public static InternalInstallResult force_scan_esp()
        {
            InternalInstallResult res = InternalInstallResult.SUCCESS;
            string _log_pre = _global_log_pref + "FORCE-SCAN-ESP: ";
            LogWrapper.Logger.Info(_log_pre + "begin");

            res = try_mount_esp();
            if (res != InternalInstallResult.SUCCESS)
            {
                try_umount_esp();
                return res;
            }

            res = try_dump_esp();
            try_umount_esp();

            LogWrapper.Logger.Info(_log_pre + "end");

            return res;
        }

        #endregion

        /// <summary>
        /// Returns false for a null or empty array, or for the first entry whose src does not match
        /// its md5; each case sets a return code. An exception while checking also returns false
        /// but leaves the return code unchanged. No file is copied unless this returns true.
        /// </summary>
        public static bool needStartInstall(InstallEntry[] install_entries)
        {
            string _log_pre = _global_log_pref + "PRECHECK: ";
            try
            {
                if (install_entries == null || install_entries.Length == 0)
                {
                    LogWrapper.Logger.Warn(_log_pre + "no entry to install");
                    _gentor.add_returncode(InstallResultCode.INSTALL_NOT_SUCCESSFUL);
                    return false;
                }

                foreach (var entry in install_entries)
                {
                    if (false == Utils.isFileMD5Matched(entry.src, entry.md5))
                    {
                        LogWrapper.Logger.Error(_log_pre + "MD5 mismatch @ " + entry.src);
                        _gentor.add_returncode(InstallResultCode.ERR_FILEMD5CHECK_FAIL);
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error(string.Format("{0} {1}\r\n{2}", _log_pre, e.Message, e.StackTrace));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Opens the key writable and creates it if it is missing. Any failure, including a null
        /// from CreateSubKey, becomes SET_SOSENABLE_FLAG_FAIL plus a warning and the
        /// INSTALL_NOT_SUCCESSFUL code.
        /// </summary>
        public static InternalInstallResult set_enablesos_flag(bool need_enablesos)
        {
            InternalInstallResult res = InternalInstallResult.SUCCESS;
            string _log_pre = _global_log_pref + "SET-SOSENABLER: ";

            string reg_sos_node = @"SOFTWARE\DELL\SARemediation\SOSEnabler";
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(reg_sos_node, true))
                {
                    if (key != null)
                    {
                        LogWrapper.Logger.Info(string.Format("{0} {1} exists,  update value.", _log_pre, reg_sos_node));
                        // SetValue with a bool stores it as a string value, "True" or "False".
                        key.SetValue("NeedEnable", need_enablesos);
                    }
                    else
                    {
                        LogWrapper.Logger.Info(string.Format("{0} creating {1}", _log_pre, reg_sos_node));
                        using (var new_key = Registry.LocalMachine.CreateSubKey(reg_sos_node))
                        {
                            if (new_key != null)
                            {
                                new_key.SetValue("NeedEnable", need_enablesos);
                            }
                            else
                            {
                                throw new Exception("create subkey fail @ " + reg_sos_node);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                res = InternalInstallResult.SET_SOSENABLE_FLAG_FAIL;
                LogWrapper.Logger.Error(string.Format("{0} {1}\r\n{2}", _log_pre, e.Message, e.StackTrace));
                _gentor.add_warning_message(_log_pre + res.ToString());
                _gentor.add_returncode(InstallResultCode.INSTALL_NOT_SUCCESSFUL);
            }

            return res;
        }

        /// <summary>
        /// A null array or one with no MainOS entries returns SUCCESS at once. Entries are copied
        /// in array order. The first exception stops the loop, so the earlier copies stay in place,
        /// and the result is INSTALL_MAINOS_FAIL.
        /// </summary>
        public static InternalInstallResult install_to_mainos(InstallEntry[] install_entries)
        {
            InternalInstallResult res = InternalInstallResult.SUCCESS;
            string _log_pre = _global_log_pref + "INST-MAINOS: ";

            int count = install_entries == null ? 0 : install_entries.Count(e => e.IsMainOSInstallation());
            LogWrapper.Logger.Info(_log_pre + "begin, count:" + count);

            if (count == 0)
                return InternalInstallResult.SUCCESS;

            try
            {
                foreach (InstallEntry entry in install_entries)
                {
                    if (entry.partition.Equals("MainOS", StringComparison.CurrentCultureIgnoreCase))
                    {
                        string dest = entry.dest;
                        // Strips one leading separator so "\Windows\x.dll" is treated as a
                        // relative path before validation.
                        if (dest.StartsWith(Path.DirectorySeparatorChar.ToString()))
                        {
                            dest = dest.Substring(1);
                        }

                        // Entries that IsVaildMainOSFile rejects are skipped without an error.
                        // Accepted ones get their parent directory created before the copy.
                        if (MainOSPartition.IsVaildMainOSFile(dest))
                        {
                            dest = MainOSPartition.GetLocalFullPath(dest);

                            if (!Directory.Exists(Path.GetDirectoryName(dest)))
                                Directory.CreateDirectory(Path.GetDirectoryName(dest));

                            Utils.copy_entry(entry.src, dest);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                res = InternalInstallResult.INSTALL_MAINOS_FAIL;
                _gentor.add_returncode(InstallResultCode.INSTALL_NOT_SUCCESSFUL);
                LogWrapper.Logger.Error(string.Format("{0} {1}\r\n{2}", _log_pre, e.Message, e.StackTrace));
            }

            LogWrapper.Logger.Info(_log_pre + "end");

            return res;
        }

        /// <summary>
        /// Mounts once for all DELLSUPPORT entries and copies each one. It then records the version
        /// of the installed executable, dumps the manifest and always unmounts. A mount failure
        /// sets INSTALL_NOT_SUCCESSFUL_MOUNT_FAIL and a fail reason. A copy or check failure gives
        /// INSTALL_DELLSUPPORT_FAIL. A dump failure alone gives GENERATE_LOCAL_MANIFEST_FAIL.
        /// </summary>
        public static InternalInstallResult install_to_dellsupport(InstallEntry[] install_entries, bool isDelActed = false)
        {
            InternalInstallResult res = InternalInstallResult.SUCCESS;
            string _log_pre = _global_log_pref + "INST-DELLSUPPORT: ";

            int count = install_entries.Count(e => e.partition.Equals("DELLSUPPORT", StringComparison.OrdinalIgnoreCase));
            LogWrapper.Logger.Info(_log_pre + "begin, count:" + count);

            // With nothing to install, isDelActed still triggers a manifest rescan; its result is
            // discarded and SUCCESS is returned.
            if (count == 0)
            {
                if (isDelActed)
                    force_scan_dellsupport();

                return res;
            }

            //assuming 1 & only 1 instance of DellSupport.
            res = try_mount_dellsupport();
            if (res != InternalInstallResult.SUCCESS)
            {
                _gentor.add_returncode(InstallResultCode.INSTALL_NOT_SUCCESSFUL_MOUNT_FAIL);
                _gentor.add_fail_reason(_log_pre + res.ToString());
                try_umount_dellsupport();
                return res;
            }

            try
            {
                foreach (InstallEntry entry in install_entries)
                {
                    if (entry.partition.Equals("DELLSUPPORT", StringComparison.OrdinalIgnoreCase))
                    {
                        string dest = entry.dest;

                        // Path.Combine would drop the mount point if given a rooted second
                        // argument, so "\apps\bin\a.dll" is reduced to "apps\bin\a.dll" first.
                        if (dest.StartsWith(Path.DirectorySeparatorChar.ToString()))
                        {
                            dest = entry.dest.Substring(1);
                        }

                        // Rejects dest values that resolve outside the mount point, such as "..\x"
                        // or an absolute "C:\x". The exception aborts the remaining entries.
                        if (!_isUnderDir(_mp_dellsupport, dest))
                        {
                            throw new Exception("Destination outside partition: " + entry.dest);
                        }

                        dest = Path.Combine(_mp_dellsupport, dest);

                        //Rule out risk that drive letter is null or not available anymore;
                        if ((!PartitionHelper.isDriveletter(_mp_dellsupport))
                            && (!PartitionHelper.isMounted(_mp_dellsupport)))
                        {
                            throw new Exception("Partition not mounted");
                        }

                        Utils.copy_entry(entry.src, dest);
                    }
                }

                // Runs only after every copy succeeded. Registry errors are swallowed inside, so
                // they never change res.
                _registerSOSVersion(Path.Combine(_mp_dellsupport, "apps", "bin", "MainUI.exe"));

                res = try_dump_dellsupport();
            }
            catch (Exception e)
            {
                res = InternalInstallResult.INSTALL_DELLSUPPORT_FAIL;
                _gentor.add_returncode(InstallResultCode.INSTALL_NOT_SUCCESSFUL);
                LogWrapper.Logger.Error(string.Format("{0} {1}\r\n{2}", _log_pre, e.Message, e.StackTrace));
            }

            // Reached on both success and caught failure, so the partition is never left mounted
            // by this method.
            try_umount_dellsupport();

            LogWrapper.Logger.Info(_log_pre + "end");

            return res;
        }

        /// <summary>
        /// Follows the same flow as install_to_dellsupport for entries named "ESP". Here a mount
        /// failure sets INSTALL_NOT_SUCCESSFUL, a copy or check failure gives INSTALL_ESP_FAIL, and
        /// no version is registered.
        /// </summary>
        public static InternalInstallResult install_to_esp(InstallEntry[] install_entries, bool isDelActed)
        {
            InternalInstallResult res = InternalInstallResult.SUCCESS;
            string _log_pre = _global_log_pref + "INST-ESP: ";

            int count = install_entries.Count(e => e.partition.Equals("ESP", StringComparison.OrdinalIgnoreCase));
            LogWrapper.Logger.Info(_log_pre + "begin, count:" + count);

            if (count == 0)
            {
                if (isDelActed)
                    force_scan_esp();

                return res;
            }

            res = try_mount_esp();
            if (res != InternalInstallResult.SUCCESS)
            {
                _gentor.add_returncode(InstallResultCode.INSTALL_NOT_SUCCESSFUL);
                _gentor.add_fail_reason(_log_pre + res.ToString());
                try_umount_esp();
                return res;
            }

            try
            {
                foreach (InstallEntry entry in install_entries)
                {
                    if (entry.partition.Equals("ESP", StringComparison.OrdinalIgnoreCase))
                    {
                        string dest = entry.dest;

                        if (dest.StartsWith(Path.DirectorySeparatorChar.ToString()))
                        {
                            dest = entry.dest.Substring(1);
                        }

                        if (!_isUnderDir(_mp_esp, dest))
                        {
                            throw new Exception(_log_pre + "Destination outside partition: " + entry.dest);
                        }

                        dest = Path.Combine(_mp_esp, dest);

                        // Unlike the DELLSUPPORT path, there is no drive-letter exemption:
                        // isMounted must hold for every entry.
                        if (!PartitionHelper.isMounted(_mp_esp))
                        {
                            throw new Exception(_log_pre + "Partition not mounted");
                        }

                        Utils.copy_entry(entry.src, dest);
                    }
                }

                res = try_dump_esp();
            }
            catch (Exception e)
            {
                res = InternalInstallResult.INSTALL_ESP_FAIL;
                _gentor.add_returncode(InstallResultCode.INSTALL_NOT_SUCCESSFUL);
                LogWrapper.Logger.Info(string.Format("{0} {1}\r\n{2}", _log_pre, e.Message, e.StackTrace));
            }

            try_umount_esp();

            LogWrapper.Logger.Info(_log_pre + "end");

            return res;
        }


        /// <summary>
        /// Passes both finders as they were left by their last find(). A failure adds a warning and
        /// returns INSTALL_ESP_FAIL.
        /// </summary>
        public static InternalInstallResult try_cust_boot_config()
        {
            InternalInstallResult res = InternalInstallResult.SUCCESS;
            string _log_pre = _global_log_pref + "BOOT-CONFIG: ";
            try
            {
                PartitionHelper.customize_boot_config(_ds_finder, _esp_finder);

            }
            catch (Exception e)
            {
                _gentor.add_warning_message("Exception on customizing boot configuration");
                LogWrapper.Logger.Error(string.Format("{0} {1}\r\n{2}", _log_pre, e.Message, e.StackTrace));
                res = InternalInstallResult.INSTALL_ESP_FAIL;
            }

            return res;
        }

        #region api
        /// <summary>
        /// Returns true only when the partition steps end in SUCCESS or
        /// GENERATE_LOCAL_MANIFEST_FAIL; the report is written either way. When the precheck fails,
        /// it only optionally rescans manifests, clears the enable flag, writes the report and
        /// returns false.
        /// </summary>
        public static bool start(sosinstaller.InstallEntry[] install_entries, string install_result_path, bool isDelDsp = false, bool isDelESP = false)
        {
            bool ret = false;
            // A global unhandled-exception handler is added on every call, so repeated calls
            // register it repeatedly.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(ExceptionHelper.GlobalExceptionHandler);

            // StreamWriter opens the file for writing with read-only sharing. A second start in
            // another process that reaches this line while the first holds it gets an IOException
            // here.
            using (StreamWriter sw = new StreamWriter(Path.Combine(Path.GetTempPath(), 
                "SOSInstaller.lock")))
            {
                sosinstaller.InternalInstallResult res = InternalInstallResult.SUCCESS;

                _gentor.add_program_info(PartitionType.DELLSUPPORT.ToString(), System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(), "Northwind Systems");
                _gentor.add_need_restart(false);
                _gentor.add_returncode(InstallResultCode.INSTALL_SUCCESSFUL);

                // The rescan calls are independent, so both partitions can be rescanned.
                if (!needStartInstall(install_entries))
                {
                    if (isDelDsp)
                    {
                        lock (_mutex)
                        {
                            force_scan_dellsupport();
                        }
                    }

                    if (isDelESP)
                    {
                        lock (_mutex)
                        {
                            force_scan_esp();
                        }
                    }

                    set_enablesos_flag(false);

                    // Overwrites any code set by needStartInstall or set_enablesos_flag, so the
                    // report says INSTALL_SUCCESSFUL while start returns false.
                    _gentor.add_returncode(InstallResultCode.INSTALL_SUCCESSFUL);

                    _gentor.dump(install_result_path);
                    return ret;
                }

                lock (_mutex)
                {
                    // The order is DELLSUPPORT, then MainOS, then ESP. Each later step runs only
                    // if the previous result is acceptable, and its result replaces the previous
                    // one.
                    res = install_to_dellsupport(install_entries, isDelDsp);
                }

                // Example: DELLSUPPORT returns GENERATE_LOCAL_MANIFEST_FAIL, then MainOS and ESP
                // both return SUCCESS. res ends as SUCCESS, so the flag is set and start returns
                // true.
                if (res == InternalInstallResult.SUCCESS || res == InternalInstallResult.GENERATE_LOCAL_MANIFEST_FAIL)
                {
                    lock (_mutex)
                    {
                        res = install_to_mainos(install_entries);
                    }
                }

                if (res == InternalInstallResult.SUCCESS || res == InternalInstallResult.GENERATE_LOCAL_MANIFEST_FAIL)
                {
                    lock (_mutex)
                    {
                        res = install_to_esp(install_entries, isDelESP);
                    }
                }

                // An ESP manifest failure leaves res at GENERATE_LOCAL_MANIFEST_FAIL. start still
                // returns true, but the enable flag is not set.
                if (res == InternalInstallResult.SUCCESS)
                {
                    set_enablesos_flag(true);
                }

                if (res == InternalInstallResult.SUCCESS || res == InternalInstallResult.GENERATE_LOCAL_MANIFEST_FAIL)
                    ret = true;
                _gentor.dump(install_result_path);
            }

            return ret;
        }


        /// <summary>
        /// Mounts the ESP, checks for the file and always unmounts, even when mounting failed. A
        /// mount failure reads as "file absent".
        /// </summary>
        public static bool IsEspFileExist(string fullName)
        {
            bool result = false;
            if (fullName == null)
            {
                return false;
            }
            if (InternalInstallResult.SUCCESS == try_mount_esp())
            {
                // Leading backslashes are trimmed so Path.Combine keeps the mount point, so
                // "\EFI\x" is looked up as "<mount>\EFI\x".
                string espFile = Path.Combine(_mp_esp, fullName.TrimStart(new char[] { '\\' }));
                if (File.Exists(espFile))
                {
                    result = true;
                }
                LogWrapper.Logger.Info("ESP: " + espFile + " existed:" + result);
            }
            try_umount_esp();
            return result;
        }

        #region uninstall

        // Clear other files which are not in current backend list
        private static bool UninstallMirrorDir(string preDir, string target, List<BackendFileInfo> backendLists)
        {
            // Works depth-first. Subdirectories are pruned first, then files whose
            // partition-relative path is missing from backendLists are deleted, then this
            // directory is removed if it ended up empty. Directories emptied by recursion
            // therefore disappear bottom-up. A missing target counts as success.
            bool result = true;
            if (!Directory.Exists(target))
            {
                return true;
            }
            // A target that does not begin with preDir returns false without deleting anything.
            if (!target.StartsWith(preDir, StringComparison.CurrentCultureIgnoreCase))
            {
                return false;
            }
            if (backendLists == null || backendLists.Count == 0)
            {
                Directory.Delete(target);
                return true;
            }
            // The first entry's TargetPath decides the comparison form: with a leading separator,
            // file paths are compared as "\apps\a.txt"; without one, as "apps\a.txt".
            bool fullPath = false;
            if (backendLists[0].FileInfo.TargetPath[0] == Path.DirectorySeparatorChar)
            {
                fullPath = true;
            }
            DirectoryInfo di = new DirectoryInfo(target);

            DirectoryInfo[] dirs = di.GetDirectories();
            if (dirs != null && dirs.Length != 0)
            {
                foreach (DirectoryInfo dir in dirs)
                {
                    result = UninstallMirrorDir(preDir, dir.FullName, backendLists);
                }
            }

            FileInfo[] files = di.GetFiles();
            if (files != null && files.Length != 0)
            {
                foreach (FileInfo file in files)
                {
                    string path = file.FullName;
                    // Example: with preDir "S:", the file "S:\apps\a.txt" becomes "\apps\a.txt".
                    // That form is kept if fullPath is set, otherwise it is trimmed to
                    // "apps\a.txt".
                    path = path.Replace(preDir, string.Empty);
                    if (!fullPath)
                    {
                        path = path.TrimStart(new char[] { Path.DirectorySeparatorChar });
                    }
                    else if (path[0] != Path.DirectorySeparatorChar)
                    {
                        path = Path.DirectorySeparatorChar + path;
                    }
                    if (!backendLists.Exists(e => e.FileInfo.TargetPath.Equals(path, StringComparison.CurrentCultureIgnoreCase)))
                    {
                        file.Delete();
                        LogWrapper.Logger.Debug("delte file: " + path);
                    }
                }
            }

            // Re-listed after deletions, because the recursion and file pass may have emptied the
            // directory.
            dirs = di.GetDirectories();
            if (dirs == null || dirs.Length == 0)
            {
                files = di.GetFiles();
                if (files == null || files.Length == 0)
                {
                    di.Delete();
                }
            }

            return result;
        }

        // backendFiles, null means no backend file
        public static bool UninstallSimpleNode(string preDir, DeleteNodeInfo node, List<BackendFileInfo> backendFiles)
        {
            // A null node returns true. Any exception, including a target outside preDir, is
            // logged and returns false. A plain file is deleted. A directory is deleted
            // recursively unless it is a mirror with a non-empty backend list, in which case only
            // the files missing from that list are pruned.
            bool result = true;
            if (node == null)
            {
                return result;
            }
            // This path uses the DELLSUPPORT mount point only for the log line. The path actually
            // deleted is rebuilt from preDir after the containment check.
            string nodePath = Path.Combine(_mp_dellsupport, node.TargetPath);
            LogWrapper.Logger.Info("Try to delete file or directory on DellSupport, path: " + nodePath);
            try
            {
                if (!_isUnderDir(preDir, node.TargetPath))
                {
                    throw new Exception("Target outside partition: " + node.TargetPath);
                }
                nodePath = Path.Combine(preDir, node.TargetPath);
                if (File.Exists(nodePath))
                {
                    File.Delete(nodePath);
                }
                else if (Directory.Exists(nodePath))
                {
                    if (node.IsMirror)
                    {
                        if (backendFiles == null || backendFiles.Count == 0)
                        {
                            // clear all entries in backup
                            Directory.Delete(nodePath, true);
                        }
                        else
                        {
                            LogWrapper.Logger.Debug("Remove Mirror Dir, preDir: " + preDir + " target:" + node.TargetPath);
                            UninstallMirrorDir(preDir, nodePath, backendFiles);
                        }                        
                    }
                    else
                    {
                        Directory.Delete(nodePath, true);
                    }
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("Delete node failed: " + e);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Mounts DELLSUPPORT once and processes each qualifying node, then unmounts in finally. A
        /// null or empty list returns SUCCESS without mounting. The result reflects only the mount:
        /// node failures are logged inside UninstallSimpleNode, and other exceptions are logged
        /// here while res stays SUCCESS.
        /// </summary>
        public static InternalInstallResult uninstall(List<DeleteNodeInfo> delNodes, Dictionary<PartitionType, List<BackendFileInfo>> partitionFiles, out bool isDeleted)
        {
            InternalInstallResult res = InternalInstallResult.SUCCESS;
            isDeleted = false;
            if (delNodes == null || delNodes.Count == 0)
            {
                return res;
            }
            // A mount failure is reported as INSTALL_DELLSUPPORT_FAIL and returns before the
            // finally block, so no unmount runs here.
            res = try_mount_dellsupport();
            if (res != InternalInstallResult.SUCCESS)
            {
                res = InternalInstallResult.INSTALL_DELLSUPPORT_FAIL;
                return res;
            }
            try
            {
                List<BackendFileInfo> backendDellSupports = null;
                if (partitionFiles != null && partitionFiles.ContainsKey(PartitionType.DELLSUPPORT))
                {
                    backendDellSupports = partitionFiles[PartitionType.DELLSUPPORT];
                }
                foreach (DeleteNodeInfo node in delNodes)
                {
                    // Only DELLSUPPORT nodes that are not registry keys and have no Container are
                    // handled. isDeleted becomes true once such a node is attempted, whether or
                    // not its deletion succeeded.
                    if (node.Partition == PartitionType.DELLSUPPORT && !node.IsRegisterKey
                        && string.IsNullOrEmpty(node.Container))
                    {
                        isDeleted = true;
                        string nodePath = Path.Combine(_mp_dellsupport, node.TargetPath);
                        LogWrapper.Logger.Info("Try to delete file or directory on DellSupport, path: " + nodePath);
                        UninstallSimpleNode(_mp_dellsupport, node, backendDellSupports);
                    }
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("Delete node failed: " + e);
            }
            finally
            {
                try_umount_dellsupport();
            }
            return res;
        }

        #endregion

        #endregion

        #region Internal Methods
        /// <summary>
        /// Resolves relative against baseDir and checks that the result stays inside it. Example:
        /// base "C:\mnt\ds" with "..\x" resolves to "C:\mnt\x", which fails, and "apps\a" resolves
        /// to "C:\mnt\ds\apps\a", which passes.
        /// </summary>
        private static bool _isUnderDir(string baseDir, string relative)
        {
            // A bare "S:" is drive-relative and GetFullPath would resolve it against that drive's
            // current directory, so it is turned into the root "S:\".
            string root = baseDir.EndsWith(Path.VolumeSeparatorChar.ToString()) ? baseDir + Path.DirectorySeparatorChar : baseDir;
            root = Path.GetFullPath(root);
            // The trailing separator stops a sibling such as "C:\mnt\ds2" from matching the prefix
            // "C:\mnt\ds".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, relative));
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private static void _registerSOSVersion(string mainUIPath)
        {
            // Reads the ProductVersion of the file at mainUIPath and stores it under the 32-bit
            // view of HKLM, creating the key if needed. Every failure is logged and never thrown,
            // so the caller's result is unaffected.
            System.IO.FileInfo mainUIFile = null;
            try
            {
                mainUIFile = new System.IO.FileInfo(mainUIPath);
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("Exception occurs when retrieving MainUI.exe file infor: " + e);
            }

            if (mainUIFile != null && mainUIFile.Exists)
            {
                string mainUIVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(mainUIPath).ProductVersion;

                RegistryKey localMachine = null;
                RegistryKey sosKey = null;
                try
                {
                    // Registry32 places the value in the 32-bit registry view on 64-bit Windows,
                    // whatever the bitness of this process.
                    localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                    if (localMachine != null)
                    {
                        sosKey = localMachine.OpenSubKey(DorviNor.RegistryContents.SOS_HKLM_Regsitry_Entry, true);
                        if (sosKey == null)
                        {
                            sosKey = localMachine.CreateSubKey(DorviNor.RegistryContents.SOS_HKLM_Regsitry_Entry);
                        }
                        sosKey.SetValue(DorviNor.RegistryContents.SOSVersion, mainUIVersion);
                    }
                    // Both exits go through finally, which closes the subkey before the base key.
                    return;
                }
                catch (Exception e)
                {
                    LogWrapper.Logger.Info("Fail to register SOS verion: " + e);
                    return;
                }
                finally
                {
                    if (sosKey != null)
                        sosKey.Close();

                    if (localMachine != null)
                        localMachine.Close();
                }
             }
            else
            {
                LogWrapper.Logger.Error("MainUI.exe doesnot exist, path: " + mainUIPath);
            }
        }
        #endregion
    }
}
