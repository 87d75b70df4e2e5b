namespace PelneLin
{
    /// <summary>
    /// Folder operations that report failure as a reason rather than an exception.
    /// </summary>
    public static class EOUtils
    {
        /// <summary>
        /// Deletes a folder and everything in it; null on success, else the reason it failed.
        /// </summary>
        public static Task<string?> DeleteDirectory(string pathname)
        {
            return Task.Run(() => attempt(() => Directory.Delete(pathname, recursive: true)));
        }

        /// <summary>
        /// Moves a folder into newParentDirectory, keeping its name; null on success, else the
        /// reason it failed.
        /// </summary>
        public static Task<string?> MoveDirectory(string pathname, string newParentDirectory)
        {
            string target = Path.Combine(newParentDirectory, Path.GetFileName(pathname.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
            return Task.Run(() => attempt(() => Directory.Move(pathname, target)));
        }

        private static string? attempt(Action action)
        {
            try
            {
                action();
                return null;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                return e.Message;
            }
        }
    }
}
