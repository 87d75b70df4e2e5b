using ESSInterfaces;
using Lucene.Net.Index;
using Lucene.Net.Store;
using Lucene.Net.Util;

namespace PelneLin
{
    /// <summary>
    /// One index: a folder &lt;name&gt;.idx holding roots.txt (one root folder a line),
    /// settings.xml (IndexSettings) and _index (the Lucene index, one document a file). It opens
    /// for searching, and for updating unless it is read-only; the indexer (Indexer.cs) keeps it
    /// up to date in the background.
    /// </summary>
    public partial class Index
    {
        // The Lucene fields of a file's document.
        internal const string F_PATH = "path";      // the pathname, stored and indexed as one term
        internal const string F_STAMP = "stamp";    // "<last write time ticks>:<size>", stored
        internal const string F_NAME = "name";      // the file name, lower-cased
        internal const string F_EXT = "ext";        // the extension with its dot, lower-cased
        internal const string F_DIR = "dir";        // each folder name below the root, lower-cased
        internal const string F_TEXT = "text";      // the tokens with offsets and payloads (SourceText)

        public IndexSettings _settings = new IndexSettings();
        public List<string> _roots = new List<string>();

        private static readonly log4net.ILog _log = CoreUtils.getLogger(typeof(Index));
        private SolutionIndex _properties = new SolutionIndex("", false, "", "");
        private string _pathname = "";
        private WriterMode _writerMode;
        private FSDirectory? _directory;
        private IndexWriter? _writer;
        private DirectoryReader? _reader;
        private readonly object _lock = new object();
        private volatile bool _openedReadOnly;
        private volatile bool _stopped;
        private IIndexStatusListener? _listener;
        private SynchronizationContext? _context;
        private (SearchFormStatusText text, int textArg1, int tipArg1, int tipArg2) _status = (SearchFormStatusText.SCANNING, 0, 0, 0);

        private string rootsPathname => Path.Combine(_pathname, "roots.txt");
        private string settingsPathname => Path.Combine(_pathname, "settings.xml");
        private string lucenePathname => Path.Combine(_pathname, "_index");

        /// <summary>
        /// Makes a new empty index whose one root is rootDirectory and records it among the known
        /// indexes, and as the workspace's index when one is given. It is built when it is first
        /// opened for updating.
        /// </summary>
        public static async Task createIndex(string indexPathname, string rootDirectory, string solutionPathname)
        {
            await Task.Run(() =>
            {
                System.IO.Directory.CreateDirectory(Path.Combine(indexPathname, "_index"));
                File.WriteAllLines(Path.Combine(indexPathname, "roots.txt"), new[] { rootDirectory });
                new IndexSettings().save(Path.Combine(indexPathname, "settings.xml"));
            });
            _log.Info("Created index " + indexPathname + " for " + solutionPathname);
            Settings.PartialLoad();
            Settings.ensureInAllIndexes(indexPathname);
            if (!string.IsNullOrEmpty(solutionPathname))
                Settings.solutions[solutionPathname] = new SolutionIndex(indexPathname, false, "", "");
            Settings.Save();
        }

        /// <summary>
        /// Opens the index folder properties.indexPathname (ESSIndexException with the reason when
        /// it is not an index or cannot be opened). The writer is taken as writerMode says unless
        /// the properties say read-only; when another process holds it the index opens read-only.
        /// Status goes to listener on the calling thread's synchronization context.
        /// </summary>
        public async Task InitAsync(IIndexStatusListener listener, SolutionIndex properties, WriterMode writerMode)
        {
            _listener = listener;
            _context = SynchronizationContext.Current;
            _properties = properties;
            _pathname = properties.indexPathname.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            _writerMode = writerMode;
            await Task.Run(open);
            if (wantsWriter() && !_openedReadOnly)
                startIndexer();
            else
            {
                _built = true;
                report(SearchFormStatusText.READY, 0, 0, 0);
            }
        }

        private void open()
        {
            if (!System.IO.Directory.Exists(_pathname) || !File.Exists(rootsPathname))
                throw new ESSIndexException(_pathname + " is not an index.");
            try
            {
                _roots = readRoots();
                _settings = IndexSettings.load(settingsPathname);
                _directory = FSDirectory.Open(lucenePathname);
                bool exists = DirectoryReader.IndexExists(_directory);
                if (wantsWriter() && (_writerMode == WriterMode.None || !exists))
                    tryTakeWriter();
                // Manage indexes' Recreate deletes _index: until it is next opened for updating,
                // such an index holds no files. One that was never built is refused.
                if (_writer == null && !exists && System.IO.Directory.Exists(lucenePathname))
                    throw new ESSIndexException(_pathname + " is empty and can only be built when it is opened for updating.");
                _reader = _writer != null ? DirectoryReader.Open(_writer, true) : exists ? DirectoryReader.Open(_directory) : null;
                _log.Info("Opened " + _pathname + (_writer == null ? " read-only" : ""));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidOperationException)
            {
                closeSearcher();
                throw new ESSIndexException("Couldn't open " + _pathname + ": " + e.Message, e);
            }
            catch (ESSIndexException)
            {
                closeSearcher();
                throw;
            }
        }

        private List<string> readRoots()
        {
            return cleanRoots(File.ReadAllLines(rootsPathname));
        }

        /// <summary>
        /// The root folders trimmed of spaces and trailing separators, without empty ones.
        /// </summary>
        private static List<string> cleanRoots(IEnumerable<string> roots)
        {
            return roots.Select(r => r.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)).Where(r => r != "").ToList();
        }

        private bool wantsWriter()
        {
            return !_properties.isReadOnly && _writerMode != WriterMode.INDEX_DONT_USE_WRITER;
        }

        /// <summary>
        /// Takes the Lucene writer unless another process holds it (then the index is read-only
        /// for now), and has searches read through it.
        /// </summary>
        private bool tryTakeWriter()
        {
            lock (_lock)
            {
                if (_directory == null || _stopped)
                    return false;
                try
                {
                    var config = new IndexWriterConfig(LuceneVersion.LUCENE_48, null) { OpenMode = OpenMode.CREATE_OR_APPEND, WriteLockTimeout = 0 };
                    _writer = new IndexWriter(_directory, config);
                    _writer.Commit();
                    _openedReadOnly = false;
                }
                catch (LockObtainFailedException)
                {
                    _openedReadOnly = true;
                    return false;
                }
                if (_reader != null)
                {
                    _reader.DecRef();
                    _reader = DirectoryReader.Open(_writer, true);
                }
                return true;
            }
        }

        /// <summary>
        /// True when the index wanted its writer but another process holds it.
        /// </summary>
        public bool openedReadOnly()
        {
            return _openedReadOnly;
        }

        /// <summary>
        /// True when this process does not update the index.
        /// </summary>
        public bool isReadOnly()
        {
            return !wantsWriter() || _openedReadOnly;
        }

        public SolutionIndex getProperties()
        {
            return _properties;
        }

        public string primaryIndexPathname()
        {
            return _pathname;
        }

        /// <summary>
        /// The pathname as the results show it: one beginning with the index prefix begins with
        /// the results prefix instead.
        /// </summary>
        internal string applyPrefixMapping(string pathname)
        {
            return swapPrefix(pathname, _properties.indexPrefix, _properties.resultsPrefix);
        }

        /// <summary>
        /// Undoes applyPrefixMapping: the pathname of the file as the index knows it.
        /// </summary>
        public string removePrefixMapping(string pathname)
        {
            return swapPrefix(pathname, _properties.resultsPrefix, _properties.indexPrefix);
        }

        private static string swapPrefix(string pathname, string from, string to)
        {
            if (from == "" || !pathname.StartsWith(from, StringComparison.OrdinalIgnoreCase))
                return pathname;
            return to + pathname.Substring(from.Length);
        }

        /// <summary>
        /// The current reader with a reference taken (give it back with DecRef), or null once
        /// closed.
        /// </summary>
        internal DirectoryReader? acquireReader()
        {
            lock (_lock)
            {
                _reader?.IncRef();
                return _reader;
            }
        }

        /// <summary>
        /// Has searches see the latest changes: this process's own through the writer, or
        /// another process's commits.
        /// </summary>
        private void refreshReader()
        {
            lock (_lock)
            {
                if (_reader == null)
                    return;
                DirectoryReader? newer = _writer != null ? DirectoryReader.OpenIfChanged(_reader, _writer, true) : DirectoryReader.OpenIfChanged(_reader);
                if (newer != null)
                {
                    _reader.DecRef();
                    _reader = newer;
                }
            }
        }

        /// <summary>
        /// Called every few seconds: a read-only index tries to take its writer over from the
        /// process that had it, and otherwise follows that process's commits.
        /// </summary>
        internal void onTimer()
        {
            if (_stopped || _directory == null || _indexerRunning)
                return;
            if (_openedReadOnly && wantsWriter() && tryTakeWriter())
            {
                _log.Info("Took over the writer of " + _pathname);
                startIndexer();
            }
            else
                refreshReader();
        }

        internal void setListener(IIndexStatusListener listener)
        {
            _listener = listener;
            report(_status.text, _status.textArg1, _status.tipArg1, _status.tipArg2);
        }

        private void report(SearchFormStatusText text, int textArg1, int tipArg1, int tipArg2)
        {
            _status = (text, textArg1, tipArg1, tipArg2);
            IIndexStatusListener? listener = _listener;
            if (listener == null)
                return;
            string id = _pathname;
            if (_context != null)
                _context.Post(_ => listener.setIndexStatus(id, text, textArg1, tipArg1, tipArg2), null);
            else
                listener.setIndexStatus(id, text, textArg1, tipArg1, tipArg2);
        }

        /// <summary>
        /// Stops the indexer and gives up the writer, committing what it did.
        /// </summary>
        public void stopIndexing()
        {
            _stopped = true;
            stopIndexer();
            lock (_lock)
            {
                if (_writer != null)
                {
                    _writer.Commit();
                    _writer.Dispose();
                    _writer = null;
                }
            }
        }

        /// <summary>
        /// Closes the index for searching (a search still holding the reader finishes first).
        /// </summary>
        public void closeSearcher()
        {
            stopIndexing();
            lock (_lock)
            {
                _reader?.DecRef();
                _reader = null;
                _directory?.Dispose();
                _directory = null;
            }
            report(SearchFormStatusText.UNINITIALIZED, 0, 0, 0);
        }

        /// <summary>
        /// Takes new roots, patterns and prefixes: writes roots.txt and settings.xml (unless the
        /// index is read-only) and rescans.
        /// </summary>
        public void onNewIndexProperties(List<string> roots, string[] inclusions, bool ignoreGlobalInclusions, string[] exclusions, bool ignoreGlobalExclusions, string indexPrefix, string resultsPrefix)
        {
            _properties.indexPrefix = indexPrefix;
            _properties.resultsPrefix = resultsPrefix;
            _roots = cleanRoots(roots);
            _settings = new IndexSettings
            {
                inclusions = inclusions,
                exclusions = exclusions,
                ignoreGlobalInclusions = ignoreGlobalInclusions,
                ignoreGlobalExclusions = ignoreGlobalExclusions,
            };
            if (!isReadOnly())
            {
                File.WriteAllLines(rootsPathname, _roots);
                _settings.save(settingsPathname);
            }
            ForceRefresh(false);
        }
    }
}
