/*
 * Helpers shared by the installer: a logger that appends to one temp file, MD5 hashing and
 * comparison, copying that creates folders, directory deletion that ignores errors, base64 file
 * transforms, and an unhandled-exception hook that logs through the logger.
 */
namespace utilities
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Xml;

    public class LogWrapper
    {
        /// <summary>
        /// One shared instance; every level appends to the same file, so messages from all callers
        /// end up in one log.
        /// </summary>
        public static readonly LogWrapper Logger = new LogWrapper();

        static readonly string _log_path = Path.Combine(Path.GetTempPath(), "SOSInstaller.log");

        public void Debug(string msg)
        {
            write("DEBUG", msg);
        }

        public void Info(string msg)
        {
            write("INFO", msg);
        }

        public void Warn(string msg)
        {
            write("WARN", msg);
        }

        public void Error(string msg)
        {
            write("ERROR", msg);
        }

        public void Fatal(string msg)
        {
            write("FATAL", msg);
        }

        // logs msg when the condition that must hold does not
        public void FatalIf(bool condition, string msg)
        {
            // Logs only when condition is false; it neither throws nor stops anything.
            if (!condition)
                Fatal(msg);
        }

        void write(string level, string msg)
        {
            // Locking the shared instance serializes appends inside this process, so lines are not
            // interleaved.
            lock (this)
            {
                File.AppendAllText(_log_path, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, level, msg, Environment.NewLine));
            }
        }
    }

    public static class Utils
    {
        public static string GenerateRandomTempPath(string prefix)
        {
            // The "N" format gives 32 hex digits with no dashes after the prefix; the folder
            // exists on return.
            string path = Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static XmlNode SelectSingleNode(XmlNode node, string name)
        {
            // The indexer returns the first child element with that name, or null if there is
            // none.
            return node[name];
        }

        public static string GetFileMD5(string file)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(file))
            {
                // The 16-byte hash becomes 32 uppercase hex characters; isFileMD5Matched ignores
                // case, so lowercase expected values still match.
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }

        public static bool isFileMD5Matched(string file, string md5)
        {
            return string.Equals(GetFileMD5(file), md5, StringComparison.OrdinalIgnoreCase);
        }

        public static void copy_entry(string src, string dest)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            File.Copy(src, dest, true);
        }
    }

    public static class FileUtils
    {
        public static void DeleteDirQuietly(string path, bool recursive)
        {
            try
            {
                // Any failure, such as a missing or locked folder, is swallowed.
                Directory.Delete(path, recursive);
            }
            catch (Exception)
            {
            }
        }
    }

    public static class Base64Utils
    {
        public static void EncodeOrDecodeBase64File(string input, string output, ICryptoTransform transform)
        {
            using (var src = File.OpenRead(input))
            using (var dest = new CryptoStream(File.Create(output), transform, CryptoStreamMode.Write))
            {
                // The transform sets the direction, such as ToBase64Transform or
                // FromBase64Transform; disposing the CryptoStream flushes the final block and
                // closes the output file.
                src.CopyTo(dest);
            }
        }
    }

    public static class ExceptionHelper
    {
        public static void GlobalExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            LogWrapper.Logger.Fatal("Unhandled exception: " + e.ExceptionObject);
        }
    }
}
