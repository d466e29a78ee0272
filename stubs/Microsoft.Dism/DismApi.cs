// Stand-in for the Microsoft.Dism package and Windows' DISM service, with only what the project calls.
// A mount applies the image into the mount folder with wimlib-imagex (Debian's wimtools); an unmount empties
// the folder and leaves it, as DISM does. Images are mounted read-only: changes are never committed, and no
// progress is reported.
namespace Microsoft.Dism
{
    using System;
    using System.Diagnostics;
    using System.IO;

    public enum DismLogLevel
    {
        LogErrors,
        LogErrorsWarnings,
        LogErrorsWarningsInfo,
    }

    public class DismProgress
    {
        public int Current { get; }
        public int Total { get; }
    }

    public delegate void DismProgressCallback(DismProgress progress);

    public static class DismApi
    {
        public static void Initialize(DismLogLevel logLevel)
        {
        }

        public static void Shutdown()
        {
        }

        public static void MountImage(string imageFilePath, string mountPath, int imageIndex, bool readOnly, DismProgressCallback progressCallback, object userData)
        {
            var info = new ProcessStartInfo("wimlib-imagex", string.Format("apply \"{0}\" {1} \"{2}\"", imageFilePath, imageIndex, mountPath))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process p = Process.Start(info))
            {
                p.StandardOutput.ReadToEnd();
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new Exception(string.Format("wimlib-imagex apply failed ({0}): {1}", p.ExitCode, error));
            }
        }

        public static void UnmountImage(string mountPath, bool commitChanges, DismProgressCallback progressCallback, object userData)
        {
            var folder = new DirectoryInfo(mountPath);
            foreach (FileInfo file in folder.GetFiles())
                file.Delete();
            foreach (DirectoryInfo dir in folder.GetDirectories())
                dir.Delete(true);
        }
    }
}
