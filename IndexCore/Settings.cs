using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace PelneLin
{
    /// <summary>
    /// The user's settings, shared by every process: one JSON file (settings.json) in the settings
    /// folder, each public static field below (but the two paths) stored under its own name.
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// "PelneLin" under the user's application data folder ($XDG_CONFIG_HOME or ~/.config on
        /// Linux); the history files and the log are kept there too.
        /// </summary>
        public static string settingsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), Constants.ESS);
        public static string settingsPathname = Path.Combine(settingsFolder, "settings.json");

        public const string DEFAULT_EXPORT_FORMAT = "<folder>\\<file>(<line>): <hit>";
        public const int TRIAL_DAYS = 30;
        /// <summary>
        /// From this many days left the trial reminds the user on each new day.
        /// </summary>
        public const int TRIAL_REMINDER_DAYS = 5;

        // The columns of the index lists (OpenIndex, ManageIndex).
        public const int I_LOCATION = 0;
        public const int I_NAME = 1;
        public const int I_IS_OPEN = 2;
        public const int I_ROOTS = 3;
        public const int I_SOLUTIONS = 4;

        // Global patterns, wildcards matched against file and folder names.
        public static string[] inclusions = { "*" };
        public static string[] exclusions =
        {
            "bin", "obj", "node_modules", ".git", ".svn", ".hg", ".vs", ".idea", "*.idx",
            "*.exe", "*.dll", "*.pdb", "*.obj", "*.o", "*.a", "*.lib", "*.so", "*.dylib", "*.class", "*.jar", "*.pyc", "*.nupkg",
            "*.zip", "*.7z", "*.gz", "*.tar", "*.rar", "*.png", "*.jpg", "*.jpeg", "*.gif", "*.bmp", "*.ico", "*.pdf",
            "*.mp3", "*.mp4", "*.avi", "*.ttf", "*.woff", "*.woff2", "*.db", "*.sqlite", "*.suo", "*.user", "*.cache", "*.log",
        };

        // Workspaces and indexes.
        public static Dictionary<string, SolutionIndex> solutions = new Dictionary<string, SolutionIndex>();
        public static Dictionary<string, List<SecondaryIndexEntry>> secondaryIndexes = new Dictionary<string, List<SecondaryIndexEntry>>();
        public static List<string> allIndexes = new List<string>();
        public static string lastNewIndexDir = "";

        // Options of the Settings dialog and the rest.
        public static OnStartup onStartup = OnStartup.PromptTray;
        public static bool workLikeGrep;
        public static bool openSingleHitSearch;
        public static bool openSingleHitFilter;
        public static bool stripResultLeadingSpace = true;
        public static HitFont hitFont = HitFont.HARDCODED;
        public static int hitFontSize = 10;
        public static bool seenIntroPage;
        public static string crashEmail = "";
        public static string key = "";
        public static string exportFormat = DEFAULT_EXPORT_FORMAT;
        /// <summary>
        /// The distinct days (yyyy-MM-dd, local time) on which a search ran during the trial.
        /// </summary>
        public static List<string> trialDays = new List<string>();

        // This process's search-page options: PartialLoad leaves them as they are.
        public static bool isCaseSensitive;
        public static bool isPhrase;
        public static bool isLoose;
        public static bool isFuzzy;
        public static ResultsSortOrder sortOrder = ResultsSortOrder.ALPHABETICAL_BY_PATH;
        public static int verbosity;
        public static bool minimalMode;
        public static string columnWidthUnits = "";
        public static int columnWidthFolder;
        public static int columnWidthFile;
        public static int columnWidthNumber;

        private static readonly string[] searchPageOptions =
        {
            nameof(isCaseSensitive), nameof(isPhrase), nameof(isLoose), nameof(isFuzzy), nameof(sortOrder), nameof(verbosity),
            nameof(minimalMode), nameof(columnWidthUnits), nameof(columnWidthFolder), nameof(columnWidthFile), nameof(columnWidthNumber),
        };

        private static readonly JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings { Converters = { new StringEnumConverter() } });

        private static readonly object fileLock = new object();

        private static IEnumerable<FieldInfo> storedFields => typeof(Settings).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => !f.IsLiteral && f.Name != nameof(settingsFolder) && f.Name != nameof(settingsPathname));

        /// <summary>
        /// Where new indexes go when no other folder is given or it is missing.
        /// </summary>
        public static string defaultNewIndexDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), Constants.ESS, "Indexes");

        public static bool isLicensed => readLicense(out _);

        /// <summary>
        /// What the search page shows: who the product is licensed to, or the trial days left.
        /// </summary>
        public static string license_label
        {
            get
            {
                if (readLicense(out string name))
                    return "Licensed to " + name;
                int left = Math.Max(0, TRIAL_DAYS - trialDays.Count);
                return $"Trial version: {left} day{(left == 1 ? "" : "s")} left";
            }
        }

        private static bool readLicense(out string name)
        {
            name = "";
            string serial = "", errorMsg = "";
            return Licensing.readLicense(key, ref name, ref serial, ref errorMsg);
        }

        /// <summary>
        /// Reads every setting from the file, at the start. A missing file leaves the defaults.
        /// </summary>
        public static void Load()
        {
            read(partial: false);
        }

        /// <summary>
        /// Re-reads what another process may have changed; this process's search-page options stay
        /// as they are in memory. A missing file changes nothing.
        /// </summary>
        public static void PartialLoad()
        {
            read(partial: true);
        }

        private static void read(bool partial)
        {
            lock (fileLock)
            {
                try
                {
                    if (!File.Exists(settingsPathname))
                        return;
                    JObject stored = JObject.Parse(File.ReadAllText(settingsPathname));
                    foreach (FieldInfo field in storedFields)
                    {
                        if (stored.TryGetValue(field.Name, out JToken? value) && !(partial && searchPageOptions.Contains(field.Name)))
                            field.SetValue(null, value.ToObject(field.FieldType, serializer));
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is JsonException)
                {
                    CoreUtils.getLogger(typeof(Settings)).Warn("Could not read " + settingsPathname + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// Writes every setting, creating the folder. Throws when it cannot: callers offer a retry.
        /// </summary>
        public static void Save()
        {
            JObject stored = new JObject();
            lock (fileLock)
            {
                foreach (FieldInfo field in storedFields)
                    stored[field.Name] = field.GetValue(null) is object value ? JToken.FromObject(value, serializer) : JValue.CreateNull();
                Directory.CreateDirectory(Path.GetDirectoryName(settingsPathname)!);
                // Written aside and moved over, so another process never reads half a file.
                string temporary = settingsPathname + "." + Environment.ProcessId + ".tmp";
                File.WriteAllText(temporary, stored.ToString(Formatting.Indented));
                File.Move(temporary, settingsPathname, overwrite: true);
            }
        }

        /// <summary>
        /// Counts the trial, before each search: true when searching may go on. A licensed user
        /// always passes; otherwise each new day on which a search runs is recorded, and past
        /// TRIAL_DAYS days the trial has ended. Reminds near the end and once it has ended.
        /// </summary>
        public static bool checkTrialDays()
        {
            if (isLicensed)
                return true;
            string today = DateTime.Today.ToString("yyyy-MM-dd");
            PartialLoad();
            if (trialDays.Contains(today))
                return true;
            int daysRemaining = TRIAL_DAYS - trialDays.Count;
            if (daysRemaining > 0)
            {
                trialDays.Add(today);
                _ = CoreUtils.indexHost.SaveSettingsAsync();
            }
            if (daysRemaining <= TRIAL_REMINDER_DAYS)
                CoreUtils.indexHost.ShowTrialReminder(Math.Max(0, daysRemaining));
            return daysRemaining > 0;
        }

        /// <summary>
        /// Adds an index to the list of known indexes unless it is there already.
        /// </summary>
        public static void ensureInAllIndexes(string indexPathname)
        {
            string pathKey = CoreUtils.PathKey(indexPathname);
            if (!allIndexes.Any(p => CoreUtils.PathKey(p) == pathKey))
                allIndexes.Add(indexPathname);
        }

        /// <summary>
        /// The workspace's secondary indexes; an empty list is stored for it when it has none.
        /// </summary>
        public static List<SecondaryIndexEntry> getSecondaryIndexes(string solutionPathname)
        {
            if (!secondaryIndexes.TryGetValue(solutionPathname, out List<SecondaryIndexEntry>? entries))
                secondaryIndexes[solutionPathname] = entries = new List<SecondaryIndexEntry>();
            return entries;
        }

        public static SecondaryIndexEntry? findSecondaryIndexEntry(string solutionPathname, string indexPathname)
        {
            return secondaryIndexes.TryGetValue(solutionPathname, out List<SecondaryIndexEntry>? entries) ? findSecondaryIndexEntry(entries, indexPathname) : null;
        }

        public static SecondaryIndexEntry? findSecondaryIndexEntry(List<SecondaryIndexEntry> entries, string indexPathname)
        {
            string pathKey = CoreUtils.PathKey(indexPathname);
            return entries.Find(e => CoreUtils.PathKey(e.properties.indexPathname) == pathKey);
        }

        /// <summary>
        /// Fills the index list of OpenIndex and ManageIndex: a row per known index (Location, Name,
        /// Open?, Roots, Used by) whose text contains the filter (given lower-cased), with the given
        /// index selected.
        /// </summary>
        public static void populateIndexList(string filter, CompositeIndex currentIndex, ListView listView, string? indexPathnameToSelect)
        {
            listView.BeginUpdate();
            listView.Items.Clear();
            foreach (string indexPathname in allIndexes)
            {
                string pathKey = CoreUtils.PathKey(indexPathname);
                string rootsPathname = Path.Combine(indexPathname, "roots.txt");
                string roots = CoreUtils.FileExists(rootsPathname) ? string.Join("; ", File.ReadAllLines(rootsPathname).Where(line => line != "")) : "";
                IEnumerable<string> usedBy = solutions.Where(p => CoreUtils.PathKey(p.Value.indexPathname) == pathKey).Select(p => p.Key)
                    .Concat(secondaryIndexes.Where(p => findSecondaryIndexEntry(p.Value, indexPathname) != null).Select(p => p.Key));
                string[] columns =
                {
                    Path.GetDirectoryName(indexPathname) ?? "",
                    Path.GetFileName(indexPathname),
                    currentIndex != null && currentIndex.findIndex(indexPathname) >= 0 ? "Yes" : "",
                    roots,
                    string.Join(" : ", usedBy.Distinct()),
                };
                if (columns.Any(column => column.ToLowerInvariant().Contains(filter)))
                {
                    ListViewItem item = new ListViewItem(columns);
                    listView.Items.Add(item);
                    item.Selected = indexPathnameToSelect != null && CoreUtils.PathKey(indexPathnameToSelect) == pathKey;
                }
            }
            listView.EndUpdate();
        }
    }
}
