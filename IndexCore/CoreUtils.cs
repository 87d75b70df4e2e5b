using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace PelneLin
{
    /// <summary>
    /// Helpers shared by both programs; each program's Utils derives from this class.
    /// </summary>
    public class CoreUtils
    {
        /// <summary>
        /// The program's callbacks, installed by the program at its start.
        /// </summary>
        public static IIndexHost indexHost = null!;

        private static readonly object logLock = new object();
        private static bool logConfigured;

        /// <summary>
        /// The log file, in the settings folder beside the settings: "&lt;program&gt;.log".
        /// </summary>
        private static string logPathname => Path.Combine(Settings.settingsFolder, (Assembly.GetEntryAssembly()?.GetName().Name ?? Constants.ESS) + ".log");

        /// <summary>
        /// A logger writing to the log file (configured on first use). Never to standard output,
        /// which carries JSON-RPC.
        /// </summary>
        public static ILog getLogger(Type type)
        {
            lock (logLock)
            {
                if (!logConfigured)
                {
                    logConfigured = true;
                    PatternLayout layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
                    layout.ActivateOptions();
                    RollingFileAppender appender = new RollingFileAppender
                    {
                        File = logPathname,
                        AppendToFile = true,
                        RollingStyle = RollingFileAppender.RollingMode.Size,
                        MaximumFileSize = "10MB",
                        MaxSizeRollBackups = 2,
                        // Another process (a second IDE window) may write the same log.
                        LockingModel = new FileAppender.MinimalLock(),
                        Layout = layout,
                    };
                    appender.ActivateOptions();
                    BasicConfigurator.Configure(LogManager.GetRepository(typeof(CoreUtils).Assembly), appender);
                }
            }
            return LogManager.GetLogger(type);
        }

        public static string getAboutText()
        {
            Assembly assembly = Assembly.GetEntryAssembly() ?? typeof(CoreUtils).Assembly;
            return $"{Constants.ESS} version {assembly.GetName().Version}\r\n"
                + $"{RuntimeInformation.FrameworkDescription} ({RuntimeInformation.ProcessArchitecture})\r\n"
                + $"{RuntimeInformation.OSDescription}\r\n"
                + Settings.license_label;
        }

        /// <summary>
        /// The text of a crash report: the exception and its inner ones with their stacks, the
        /// thread it happened on, the stack that started that thread, extra text and the about
        /// text. form is the dialog showing the report.
        /// </summary>
        public static string buildCrashDump(object form, string crashingThreadName, Exception e, StackTrace parentStack, string extra)
        {
            StringBuilder dump = new StringBuilder();
            dump.Append($"Crash at {DateTime.Now:yyyy-MM-dd HH:mm:ss} on thread \"{crashingThreadName}\" (shown by {form?.GetType().Name})\r\n\r\n");
            for (Exception? ex = e; ex != null; ex = ex.InnerException)
            {
                dump.Append(ex == e ? "" : "\r\nInner exception:\r\n");
                dump.Append($"{ex.GetType().FullName}: {ex.Message}\r\n{ex.StackTrace ?? "(no stack trace)"}\r\n");
            }
            if (parentStack != null)
                dump.Append($"\r\nParent thread's stack:\r\n{parentStack}");
            if (!string.IsNullOrEmpty(extra))
                dump.Append($"\r\n{extra}\r\n");
            dump.Append($"\r\nAbout {Constants.ESS}:\r\n{getAboutText()}\r\n");
            return dump.ToString();
        }

        public static bool FileExists(string pathname)
        {
            try
            {
                return File.Exists(pathname);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool DirectoryExists(string pathname)
        {
            try
            {
                return Directory.Exists(pathname);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The full path without trailing separators, each existing part spelled as on disk (which
        /// differs from the given spelling only on a case-insensitive file system). "" when the
        /// pathname is empty or invalid.
        /// </summary>
        public static string GetCanonicalPathName(string pathname)
        {
            try
            {
                string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(pathname));
                string root = Path.GetPathRoot(full)!;
                string result = root;
                foreach (string part in full.Substring(root.Length).Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
                {
                    string? onDisk = part.IndexOfAny(['*', '?']) < 0 && Directory.Exists(result)
                        ? Directory.EnumerateFileSystemEntries(result, part).FirstOrDefault() : null;
                    result = onDisk ?? Path.Combine(result, part);
                }
                return result;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// The key under which pathnames are compared: canonical, and case-folded where the file
        /// system ignores case (Windows, macOS).
        /// </summary>
        public static string PathKey(string pathname)
        {
            string canonical = GetCanonicalPathName(pathname);
            return OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? canonical.ToLowerInvariant() : canonical;
        }

        /// <summary>
        /// The index folder name for a workspace: "&lt;name&gt;.idx", name being the workspace
        /// folder's whole pathname, or the workspace file's without its extension, with its
        /// folders joined by "_", so that workspaces in different folders get different names.
        /// </summary>
        public static string deriveIndexFilename(string solutionPathname)
        {
            string trimmed = Path.TrimEndingDirectorySeparator(Path.GetFullPath(solutionPathname));
            string name = DirectoryExists(trimmed) ? trimmed : Path.ChangeExtension(trimmed, null);
            return string.Join("_", name.Split(new[] { '/', '\\', ':' }, StringSplitOptions.RemoveEmptyEntries)) + ".idx";
        }

        /// <summary>
        /// The search page's index status and its tooltip. RESULTS_RECEIVED: textArg1 is the number
        /// of results; UPDATING_SEARCH_TAB: textArg1 is the percentage done; SCANNING and UPDATING:
        /// tipArg1 files done of tipArg2, or of no total where tipArg2 is 0.
        /// </summary>
        public static void getStatusText(SearchFormStatusText whichText, int textArg1, int tipArg1, int tipArg2, ref string update, ref string tip)
        {
            // Scanning reports no total (0): then only the files done show.
            int count = tipArg2 > 0 ? tipArg2 : tipArg1;
            string files = (tipArg2 > 0 ? $"{tipArg1} of " : "") + $"{count} file{(count == 1 ? "" : "s")}";
            (update, tip) = whichText switch
            {
                SearchFormStatusText.UNINITIALIZED => ("No index", "No index is open."),
                SearchFormStatusText.READY => ("Ready", ""),
                SearchFormStatusText.RESULTS_RECEIVED => ("Ready", $"{textArg1} result{(textArg1 == 1 ? "" : "s")} received."),
                SearchFormStatusText.UPDATING_SEARCH_TAB => ($"Updating results {textArg1}%", "Searching again for the files that changed."),
                SearchFormStatusText.UPDATING => ($"Updating {(tipArg2 > 0 ? 100L * tipArg1 / tipArg2 : 0)}%", $"Indexing: {files} done."),
                _ => ("Scanning", $"Scanning: {files} checked."),
            };
        }
    }
}
