/*
 * Collects the outcome of one install run and writes it out as a result report. Each add_ setter
 * overwrites a single field, so the last value written before dump wins. dump packs all six values
 * into an InstallResultInfo and passes it to InstallResultWrapper.Build. Fields never set are
 * passed at their defaults.
 */
namespace PrisaRix
{
    using System.IO;
    using xmlhelper.Result;
    using utilities;

    class InstallResultGenerator
    {
        #region member fields
        InstallResultCode ResultCode;
        bool ShouldRestartSystem;
        ProgramInfo ProgInfo;

        string LogFullPath;
        string Fail_reason;
        string Warning_message;
        #endregion

        public void add_returncode(InstallResultCode code)
        {
            this.ResultCode = code;
        }

        public void add_need_restart(bool need_restart)
        {
            this.ShouldRestartSystem = need_restart;
        }

        public void add_warning_message(string msg)
        {
            this.Warning_message = msg;
        }

        public void add_fail_reason(string msg)
        {
            this.Fail_reason = msg;
        }

        public void add_log_full_path(string path)
        {
            this.LogFullPath = path;
        }

        public void add_program_info(string name, string version, string publisher)
        {
            this.ProgInfo = new ProgramInfo(name, version, publisher);
        }

        /// <summary>
        /// A null or empty path writes nothing. Otherwise only the directory part of path reaches
        /// Build and the file name is dropped, so "C:\out\result.xml" becomes "C:\out".
        /// </summary>
        public void dump(string path)
        {
            if (path == null || path == string.Empty)
            {
                return;
            }

            string folder = Path.GetDirectoryName(path);

            InstallResultWrapper wrapper = new InstallResultWrapper();
            wrapper.Build(folder, new InstallResultInfo(ResultCode, ShouldRestartSystem, this.ProgInfo, LogFullPath, Fail_reason, Warning_message));
        }

    }
}
