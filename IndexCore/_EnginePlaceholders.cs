// Temporary stand-ins for members other helpers write at the same time, so that the engine
// branch builds on its own. The coordinator deletes this file at merge.
using log4net;

namespace PelneLin
{
    public static class Settings
    {
        public static string[] inclusions = { "*" };
        public static string[] exclusions = { };
        public static List<string> allIndexes = new List<string>();
        public static bool workLikeGrep;

        public static void ensureInAllIndexes(string indexPathname)
        {
            if (!allIndexes.Contains(indexPathname))
                allIndexes.Add(indexPathname);
        }

        public static void Save()
        {
        }

        public static void PartialLoad()
        {
        }
    }

    public class CoreUtils
    {
        public static IIndexHost? indexHost;

        public static ILog getLogger(Type type)
        {
            return LogManager.GetLogger(type);
        }

        public static string PathKey(string pathname)
        {
            return Path.GetFullPath(pathname).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        public static bool FileExists(string pathname)
        {
            return File.Exists(pathname);
        }

        public static bool DirectoryExists(string pathname)
        {
            return Directory.Exists(pathname);
        }

        public static string GetCanonicalPathName(string pathname)
        {
            return Path.GetFullPath(pathname);
        }
    }
}
