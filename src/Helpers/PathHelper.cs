using System;
using System.IO;

namespace OBRENEX.Helpers
{
    /// <summary>
    /// Safe path utilities for IIS AppPool and other restricted environments
    /// where Environment.CurrentDirectory may be "" or Environment.GetFolderPath returns ""
    /// </summary>
    public static class PathHelper
    {
        /// <summary>
        /// Combines two paths safely, handling empty/null values
        /// </summary>
        public static string SafeCombine(string path1, string path2)
        {
            // Blank or whitespace-only parts become empty so Path.Combine gets no whitespace
            // segment; with both empty the result is an empty string.
            path1 = string.IsNullOrWhiteSpace(path1) ? string.Empty : path1;
            path2 = string.IsNullOrWhiteSpace(path2) ? string.Empty : path2;
            return Path.Combine(path1, path2);
        }

        /// <summary>
        /// Get application data path with safe fallbacks for IIS/AppPool environments
        /// </summary>
        public static string GetSafeAppDataPath(string folderName = "OBRENEX")
        {
            // Candidates are tried in this order and the first one that is non-blank and can be
            // made a full path wins; the folder is not yet known to be writable at this point.
            var candidatePaths = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                AppDomain.CurrentDomain.BaseDirectory?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Environment.CurrentDirectory,
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                Path.GetTempPath()
            };

            string? root = null;
            foreach (var candidate in candidatePaths)
            {
                // GetFolderPath and CurrentDirectory can return an empty string under restricted
                // accounts, so such entries are skipped rather than resolved against an unknown
                // directory.
                if (string.IsNullOrWhiteSpace(candidate))
                    continue;

                try
                {
                    // GetFullPath throws on illegal characters or malformed paths; the catch logs
                    // it and moves on to the next candidate.
                    var normalized = Path.GetFullPath(candidate.Trim());
                    if (!string.IsNullOrWhiteSpace(normalized))
                    {
                        root = normalized;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    AppendTempLog($"[PATH] Candidate path invalid: {ex.Message}");
                }
            }

            // Last-resort constant Windows path (not relative) because Environment.CurrentDirectory can be ''
            if (string.IsNullOrWhiteSpace(root))
            {
                root = @"C:\Temp";
            }

            // For example a root of C:\Users\a\AppData\Local and the default name give
            // C:\Users\a\AppData\Local\OBRENEX.
            var targetPath = SafeCombine(root, folderName);

            try
            {
                // CreateDirectory does nothing if the folder already exists, so calling this on
                // every start is harmless.
                Directory.CreateDirectory(targetPath);
                return Path.GetFullPath(targetPath);
            }
            catch (Exception ex)
            {
                AppendTempLog($"[PATH] Failed to create path '{targetPath}': {ex.Message}");

                // Last resort: ensure C:\Temp\OBRENEX exists for desktop installs.
                var fallback = SafeCombine(@"C:\Temp", folderName);
                // If the fallback cannot be created either, its path is still returned, so callers
                // may get a folder that does not exist.
                try { Directory.CreateDirectory(fallback); } catch (Exception inner) { AppendTempLog($"[PATH] Failed to create fallback path '{fallback}': {inner.Message}"); }
                return Path.GetFullPath(fallback);
            }
        }

        /// <summary>
        /// Append startup log to temp directory (never null path)
        /// </summary>
        public static void AppendTempLog(string message)
        {
            try
            {
                // The log goes to the temp folder so it can still be written before the data
                // folder has been resolved.
                var logFile = Path.Combine(Path.GetTempPath(), "OBRENEX_startup_debug.log");
                File.AppendAllText(logFile, $"[{DateTime.Now:O}] {message}{Environment.NewLine}");
            }
            catch
            {
                // Ignore logging errors to avoid masking startup issues.
            }
        }
    }
}
