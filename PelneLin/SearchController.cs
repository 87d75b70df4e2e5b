/*
 * Drives a code-search panel. It turns view events into queries against a CompositeIndex, runs
 * each search on its own background thread and pages the hits back to an ISearchView as
 * pipe-separated rows. A long-lived suggestion thread, woken through ManualResetEvents, builds
 * autocomplete terms. Several tabs are kept as SearchContext objects, but only the selected tab's
 * state lives in the controller's own fields and the global Settings toggles, so a tab switch must
 * writeToContext the old tab before readFromCurrentContext loads the new one. Tab histories go to
 * a JSON file beside the primary index in closeAllIndexes and come back in populateSearchForm, and
 * settings saves are batched through a two-second timer.
 */
using ESSInterfaces;
using ESSQueryParsing;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lucene.Net.Store;
using Lucene.Net.Index;

namespace PelneLin
{
	/// <summary>
	/// The live fields (currentQuery, resultsQuery, hits, history, numForwards, selectedResult,
	/// resultsTopIndex, listState) always describe the selected tab; every other tab's state sits
	/// only in its entry in searchContexts until that tab is selected again.
	/// </summary>
	class SearchController : ISearchController, ISearchQueries, IIndexStatusListener, IResultsList
	{
		protected log4net.ILog _log;
		/// <summary>
		/// Index into searchContexts of the tab whose state is in the live fields. It becomes -1
		/// when the selected tab is closed, and readFromCurrentContext, onSelectTab and
		/// createNewTabContext all check for that before indexing.
		/// </summary>
		protected int selectedTab;
		protected ISearchView searchView;
		protected IIdeController ideController;
		protected CompositeIndex index;
		/// <summary>
		/// Fires every five seconds while an index is attached (setIndex enables it only for a
		/// non-null index) and calls index.onIndexTimer on the UI thread.
		/// </summary>
		protected DispatcherTimer indexTakeoverTimer;
		/// <summary>
		/// Set at the end of populateSearchForm; until then setIndex does not repopulate the form,
		/// because the view has not finished its first load.
		/// </summary>
		protected bool initialUpdateComplete;
		/// <summary>
		/// Hit collector for the selected tab; null means there are no results to show. The search
		/// thread assigns it when results for the selected tab arrive.
		/// </summary>
		protected ESSHitCollector hits;
		/// <summary>
		/// Written by the search thread's finally block and polled by UI-thread loops that sleep
		/// until it turns false; volatile makes each poll read the latest value instead of a cached
		/// one.
		/// </summary>
		protected volatile bool isSearchRunning;
		/// <summary>
		/// A fresh source is made for each search. Cancelling it aborts that search's wait on
		/// Program.semaphore, so a cancelled search never goes on to apply its results.
		/// </summary>
		protected CancellationTokenSource cancelSearchTokenSource;
		/// <summary>
		/// First visible row of the results list, as last reported by onResultsScroll; saved into
		/// and restored from the tab context.
		/// </summary>
		protected int resultsTopIndex;
		protected ResultsListState listState;
		/// <summary>
		/// How many history entries lie ahead of the current position; the current query is
		/// history[history.Count - numForwards - 1]. Example: history [a, b, c] with numForwards 1
		/// means the user has stepped back to b.
		/// </summary>
		protected int numForwards;
		/// <summary>
		/// JSON members of the loaded history file that SavedHistory did not map; they are put back
		/// into the object written by closeAllIndexes so they survive a load-save round trip.
		/// </summary>
		private IDictionary<string, Newtonsoft.Json.Linq.JToken> savedHistoryUnknownMembers;
		/// <summary>
		/// Snapshot of the selected tab taken by the first search through onGoToESS; the next such
		/// search uses it to split the new query off into a new tab and restore the old tab's
		/// content.
		/// </summary>
		protected SearchContext doubleTapContext;
		/// <summary>
		/// Stops onGoToESS from taking another snapshot after a split until cancelDoubleTapContext
		/// clears it.
		/// </summary>
		protected bool justDoneDoubleTap;

		// State for the position panel.
		protected bool needPartialResultsWarning;

		// State for the suggestions panel.
		protected Thread suggestThread;
		/// <summary>
		/// Written on the UI thread and read by the suggestion thread, which copies it into a local
		/// before use. It must be set before suggestGo is signalled so the worker sees the new
		/// request.
		/// </summary>
		protected SuggestRequest currentSuggestRequest;
		/// <summary>
		/// Whether the view should highlight the first suggestion; cleared whenever no suggestions
		/// are shown.
		/// </summary>
		protected bool highlightFirstSuggestion;

		// State for the incremental search panel.
		protected DispatcherTimer incrementalSearchTimer;

		// State for delayed history writes.
		protected DispatcherTimer saveSettingsTimer;

		// State for search tabs.
		private static int searchControllerCounter = 0;
		/// <summary>
		/// Each instance takes the next value of the static counter, giving the StatsTracker
		/// entries registered in the constructor a distinct prefix per controller.
		/// </summary>
		private int searchControllerNumber = searchControllerCounter++;
		private List<SearchContext> searchContexts = new List<SearchContext>();

		// State for the status display.
		protected class StatusArgs
		{
			public SearchFormStatusText whichText;
			public int textArg1, tipArg1, tipArg2;
		}

		protected Dictionary<string, StatusArgs> statuses = new Dictionary<string, StatusArgs>();

		protected delegate void ShowSuggestList(List<string> terms);
		
		// State for the results.
		protected Dictionary<string, Chunk> chunkCache = new Dictionary<string, Chunk>();

		/// <summary>
		/// Builds the timers, registers the cache dictionaries with StatsTracker and attaches the
		/// index. initialUpdateComplete is still false here, so setIndex does not try to fill a
		/// view that has not loaded yet.
		/// </summary>
		public SearchController(ISearchView searchView, IIdeController ideController, CompositeIndex index)
		{
			this.searchView = searchView;
			this.ideController = ideController;

			// resultsCache and resultSubresults are declared further down, but field initialisers
			// run before the constructor body, so all four dictionaries handed to StatsTracker
			// already exist.
			string controllerPrefix = $"SearchController {searchControllerNumber}";
			StatsTracker.tracker.AddStat(controllerPrefix + " statuses", statuses);
			StatsTracker.tracker.AddStat(controllerPrefix + " results cache", resultsCache);
			StatsTracker.tracker.AddStat(controllerPrefix + " subresults", resultSubresults);
			StatsTracker.tracker.AddStat(controllerPrefix + " chunk cache", chunkCache);

			_log = CoreUtils.getLogger(this.GetType());
			_log.Info("Creating SearchController.");

			// Restarted on each keystroke of type-to-find in the results list; when two seconds
			// pass with no input, its tick clears the incremental prefix.
			incrementalSearchTimer = new DispatcherTimer();
			incrementalSearchTimer.Interval = TimeSpan.FromMilliseconds(2000);
			incrementalSearchTimer.Tick += incrementalSearchTimer_Tick;

			indexTakeoverTimer = new DispatcherTimer();
			indexTakeoverTimer.Interval = TimeSpan.FromMilliseconds(5000);
			indexTakeoverTimer.Tick += IndexTakeoverTimer_Tick;
			indexTakeoverTimer.IsEnabled = false;

			// One-shot debounce timer for saving settings; pendSaveSettings restarts it and its
			// tick stops it again before saving.
			saveSettingsTimer = new DispatcherTimer();
			saveSettingsTimer.Interval = TimeSpan.FromMilliseconds(2000);
			saveSettingsTimer.Tick += SaveSettingsTimer_Tick;
			saveSettingsTimer.IsEnabled = false;

			setIndex(index);

			// Seeds the single initial tab; selectedTab starts at 0, so it points at this context.
			searchContexts.Add(new SearchContext(0));
		}

		/// <summary>
		/// Swaps in a new index (or none), blanks the results list and, for a non-null index,
		/// starts a suggestion thread bound to it. After the first form load the form is
		/// repopulated, reloading saved tabs for the new index.
		/// </summary>
		public void setIndex(CompositeIndex index)
		{
			this.index = index;
			this.setListState(ResultsListState.BLANK, "");

			// The takeover timer runs only while there is an index to tick.
			indexTakeoverTimer.IsEnabled = index != null;

			if (index != null)
			{
				_log.Info("SearchController attaching to " + index.primaryIndexPathname() + " (and " + index.numIndexes() + " more)");

				startSuggestThread();
			}

			// Passes isReload false and loadSavedTabs true, so the tab set is rebuilt from the
			// history file of the newly attached index.
			if (initialUpdateComplete)
				populateSearchForm(false, true, "");
		}

		/// <summary>
		/// A DispatcherTimer handler runs on the UI thread, so an escaped exception is routed to
		/// the fatal crash dialog. Once an emergency stop is in force, nothing further is done.
		/// </summary>
		private void IndexTakeoverTimer_Tick(object? sender, EventArgs e)
		{
			if (!CrashDialog.emergencyStop)
			{
				try
				{
					this.index?.onIndexTimer();
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_Fatal(ex);
				}
			}
		}

		/// <summary>
		/// Copies the live state of the selected tab into its context. The history list is copied,
		/// so later edits to the live list do not change the saved tab. The selection collapses to
		/// a caret at the end of the query, and the case, phrase, loose, fuzzy and sort toggles are
		/// captured because they live in global Settings but belong to each tab.
		/// </summary>
		protected void writeToContext(SearchContext context)
		{
			context.history = new List<string>(history);
			context.numForwards = numForwards;
			context.query = currentQuery;
			context.resultsQuery = resultsQuery;
			context.querySelectionStart = currentQuery.Length;
			context.querySelectionLength = 0;
			context.isCase = Settings.isCaseSensitive;
			context.isPhrase = Settings.isPhrase;
			context.isLoose = Settings.isLoose;
			context.isFuzzy = Settings.isFuzzy;
			context.warningMessage = queryWarning;
			context.numHitsText = numHitsText;
			context.sortDirection = Settings.sortOrder;
			context.resultListState = listState;
			context.isRunning = isSearchRunning;
			context.hits = hits;
			context.resultsSelectedIndex = selectedResult;
			context.resultsTopIndex = resultsTopIndex;
		}

		/// <summary>
		/// Restores the selected tab into the live fields and the view: global toggles first, then
		/// query, spinner, hits and list state, then the first 100 rows, and only after those the
		/// saved selection and scroll position. Nothing happens when selectedTab is -1.
		/// </summary>
		protected void readFromCurrentContext()
		{
			if (selectedTab >= 0)
			{
				SearchContext context = searchContexts[selectedTab];

				history = new List<string>(context.history);
				numForwards = context.numForwards;
				Settings.isCaseSensitive = context.isCase;
				Settings.isPhrase = context.isPhrase;
				Settings.isLoose = context.isLoose;
				Settings.isFuzzy = context.isFuzzy;
				Settings.sortOrder = context.sortDirection;
				// Restoring a tab rewrites the global option toggles, so a delayed settings save
				// is scheduled.
				pendSaveSettings();

				currentQuery = context.query;
				resultsQuery = context.resultsQuery;
				searchView.setQuery(currentQuery, context.querySelectionStart, context.querySelectionLength);

				queryWarning = context.warningMessage;
				numHitsText = context.numHitsText;
				isSearchRunning = context.isRunning;
				searchView.setSpinnerAndStopButton(isSearchRunning);

				hits = context.hits;
				// setListState clears the result caches; they are rebuilt from the restored hits
				// by onNeedResults just below.
				this.setListState(context.resultListState, queryWarning);

				// Rows 0 to 99 are requested with the saved hit-count text; a tab without hits
				// gets an empty list instead.
				if (hits != null)
					onNeedResults(0, 100, false, numHitsText);
				else
					clearResults();

				selectedResult = context.resultsSelectedIndex;
				searchView.selectResult(selectedResult, true);

				resultsTopIndex = context.resultsTopIndex;
				searchView.scrollResults(resultsTopIndex);

				updateUiState();

				updateSortArrows();
			}
		}

		/// <summary>
		/// Starts the background suggestion worker. It sleeps until suggestGo or its stop event is
		/// set, builds suggestions for currentSuggestRequest, and shows them unless
		/// suggestInterrupt or stop was set meanwhile. On exit it closes its reader and sets
		/// suggestStopped, which closeAllIndexes waits on.
		/// </summary>
		protected void startSuggestThread()
		{
			// The stop event is captured in a local as well as stored in suggestStop, so this
			// thread keeps watching its own event even after a later call replaces the field.
			ManualResetEvent stop = suggestStop = new ManualResetEvent(false);
			suggestThread = new Thread(
				() =>
				{
					if (!CrashDialog.emergencyStop)
					{
						try
						{
							while (true)
							{
								_log.Info("SearchForm suggest thread waiting...");
								// Index 0 in the wait array is suggestGo and index 1 is stop. The
								// timeout is READER_TIMEOUT_READ_CHUNK multiplied by 1000
								// milliseconds; each timeout closes the suggest reader and goes
								// back to waiting.
								int signal = WaitHandle.WaitAny(new WaitHandle[] { suggestGo, stop }, 1000 * Constants.READER_TIMEOUT_READ_CHUNK);
								if (signal == WaitHandle.WaitTimeout)
								{
									index.closeSuggestThreadReader();
									continue;
								}
								else if (signal == 1 || stop.WaitOne(0, false))
								{
									// Reached when the stop event won the wait, or is also set
									// when suggestGo fired.
									_log.Info("SearchForm suggest thread stopping...");
									break;
								}

								// Reset before the request is read, so a new request posted while
								// suggestions are being built sets suggestGo again and causes
								// another pass.
								suggestGo.Reset();

								SuggestRequest request = currentSuggestRequest;
								if (request != null)
								{
									// Scope ("in:") suggestions are computed on the UI thread by
									// showScopeSuggestions, so the worker skips them.
									if (request.suggestField == "in")
										continue;

									List<string> terms = null;
									try
									{
										// suggestGo is passed along with the request; IOException
										// and OutOfMemoryException leave terms null instead of
										// ending the thread.
										terms = index.buildSuggestions(request, suggestGo);
									}
									catch (IOException)
									{
									}
									catch (OutOfMemoryException)
									{
									}
                                    // A failed build shows nothing and drops the pending
                                    // first-item highlight.
                                    if (terms == null)
                                        highlightFirstSuggestion = false;
                                    else if (!suggestInterrupt.WaitOne(0, false))
                                    {
                                        // Reached only when no search or scope suggestion set
                                        // suggestInterrupt since the request was posted.
                                        // showSuggestList runs here on the worker thread, not the
                                        // UI thread.
                                        if (!stop.WaitOne(0, false))
                                            showSuggestList(terms);
                                    }
								}
							}

							// Reached only through the break above, after which closeAllIndexes
							// can stop waiting on suggestStopped.
							index.closeSuggestThreadReader();
							_log.Info("SearchForm suggest thread stopped.");
							suggestStopped.Set();
						}
						catch (Exception ex) // Because it's a main entry point for Thread.Start()
						{
							CrashDialog.ShowCrashDialog_Fatal(ex);
						}
					}
				}
			);
			// A background thread does not keep the process alive at exit.
			suggestThread.Name = "ESS Suggest";
			suggestThread.IsBackground = true;
			suggestThread.Start();
		}

		/// <summary>
		/// The query text as typed in the search box of the selected tab, kept in step by
		/// onQueryChanged.
		/// </summary>
		public string currentQuery = "";
		/// <summary>
		/// The query whose results are in hits; it can differ from currentQuery once the user edits
		/// the box. Sort changes rerun this one, not the typed text.
		/// </summary>
		protected string resultsQuery = "";
		protected string queryWarning = "";
		protected string numHitsText = "";
		/// <summary>
		/// Index into hits of the selected row; -1 means no row is selected.
		/// </summary>
		protected int selectedResult = -1;
		/// <summary>
		/// Replaces the token the suggestion was built for with the chosen suggestion and puts the
		/// caret just after it. Example: query "foo ba" with token start 4 and length 2, suggestion
		/// "bar" gives "foo bar" and caret 7. Requires currentSuggestRequest to be set.
		/// </summary>
		public void onSuggestSelect(string suggestion, bool andSearch, bool isNewTab, string documentPathname)
		{
			currentQuery = currentQuery.Substring(0, currentSuggestRequest.suggestTokenStart)
										+ suggestion
										+ currentQuery.Substring(currentSuggestRequest.suggestTokenStart + currentSuggestRequest.suggestTokenLength);

			int selectionStart = currentSuggestRequest.suggestTokenStart + suggestion.Length;
			searchView.setQuery(currentQuery, selectionStart, 0);

			if (andSearch)
				this.onSearch(isNewTab, documentPathname);
		}

		/// <summary>
		/// Called after indexes are added or removed. It drops every per-index status, shows READY,
		/// and registers this controller as the status listener of the current index.
		/// </summary>
		protected void indexChanged()
		{
			statuses.Clear();
			setIndexStatus("", SearchFormStatusText.READY, 0, 0, 0);

			if (index != null)
				index.setIndexStatusListener(this);
		}

		/// <summary>
		/// Shuts everything down in order. It saves all tab histories (writing the live tab first),
		/// cancels any search, stops indexing, stops the suggestion thread, waits for the search
		/// thread to finish, closes the searcher, and resets to one empty tab with no query and no
		/// results.
		/// </summary>
		public void closeAllIndexes()
		{
			statuses.Clear();
			setIndexStatus("", SearchFormStatusText.UNINITIALIZED, 0, 0, 0);
			this.setListState(ResultsListState.BLANK, "");

			if (index != null)
			{
				// The "(null)" pathname is used both in the log line and to derive the history
				// file path when there is no primary index.
				string primaryIndexPathname = index.primaryIndex() == null ? "(null)" : index.primaryIndexPathname();
				_log.Info("SearchForm.clearIndex: " + primaryIndexPathname + " (and " + (index.numIndexes() - 1) + " more)");
				var stopwatch = Stopwatch.StartNew();

				// Save the query histories for each open index.
				try
				{
					SavedHistory savedHistory = new();
					// A selected tab of -1, left by closing the selected tab, is saved as tab 0.
					savedHistory.currentTab = this.selectedTab == -1 ? 0 : this.selectedTab;
					savedHistory.history = new List<SavedSearchContext>();
					savedHistory.unknownMembers = savedHistoryUnknownMembers;
					for (int tab = 0; tab < searchContexts.Count; tab++)
					{
						SearchContext searchContext = searchContexts[tab];
						// Only the selected tab's context can be stale; the others were written
						// back when the user switched away from them.
						if (tab == selectedTab)
							this.writeToContext(searchContext);
						savedHistory.history.Add(new SavedSearchContext(searchContext));
					}
					// unknownMembers from the last load are written back out with the tabs.
					var json = Newtonsoft.Json.JsonConvert.SerializeObject(savedHistory, Newtonsoft.Json.Formatting.Indented);
					var historyPathname = SearchHelper.getSavedHistoryPathname(primaryIndexPathname);
					var temporaryHistoryPathname = historyPathname + ".tmp";
					// Writing to a .tmp file first and then moving it over the real file means a
					// failed write leaves the .tmp file behind instead of a truncated history
					// file.
					File.WriteAllText(temporaryHistoryPathname, json);
					File.Move(temporaryHistoryPathname, historyPathname, overwrite: true);
				}
				catch (IOException)
				{
					// Saving history is just a nice-to-have, so don't let failures get in the way of what we're actually trying to do.
				}

				_log.Info($"  Saved history at {stopwatch.ElapsedMilliseconds}ms.");

				// Stop all indexing and searching.
				if (isSearchRunning)
				{
					// index.cancelSearch stops the index-side work, and the token releases a
					// search that is waiting on Program.semaphore.
					index.cancelSearch(toTab: 0);
					cancelSearchTokenSource.Cancel();
					searchView.setSpinnerAndStopButton(false);
				}

				index.stopIndexing();
				_log.Info($"  Stopped indexing at {stopwatch.ElapsedMilliseconds}ms.");

				// Signals the suggestion thread and waits at most one second for it to
				// acknowledge.
				suggestStop.Set();
				suggestStopped.WaitOne(1000);
				// Both events are reset so the next startSuggestThread neither sees a stale stop
				// acknowledgement nor runs an old request straight away.
				suggestStopped.Reset();
				suggestGo.Reset();
				_log.Info($"  Stopped suggestions at {stopwatch.ElapsedMilliseconds}ms.");

				// Waits for the search thread's finally block to clear the flag before the
				// searcher it uses is closed.
				while (isSearchRunning)
					Thread.Sleep(100);
				hits = null;
				index.closeSearcher();
				index = null;

				indexTakeoverTimer.IsEnabled = false;

				// Dropping the request means a later onSuggestSelect has nothing to splice into.
				currentSuggestRequest = null;

				_log.Info($"  Closed searcher at {stopwatch.ElapsedMilliseconds}ms.");

				// Destroy the results views.
				searchContexts.Clear();
				// Unlike the constructor, which uses SearchContext(0), the replacement tab is made
				// with the parameterless constructor.
				searchContexts.Add(new SearchContext());
				selectedTab = 0;
				searchView.resetTabs();

				statuses.Clear();

				// Destroy the results.
				searchView.setQuery("", 0, 0);
				// Resets currentQuery to empty without asking for suggestions.
				onQueryChanged("", 0, false);

				clearResults();
				_log.Info("Done.");
			}
		}

		/// <summary>
		/// PageMessages.Handle parses and dispatches the message; when it returns false the message
		/// is logged with newlines escaped so the log entry stays on one line.
		/// </summary>
		public void onPageMessage(string message, string documentPathname, bool previewOnSelect)
		{
			if (!PageMessages.Handle(this, message, documentPathname, previewOnSelect))
				_log.Warn("Unknown or malformed message from the search form: " + message.Replace("\n", "\\n"));
		}

		/// <summary>
		/// A reload keeps the tabs already in memory, while a first load reads the saved tabs from
		/// disk.
		/// </summary>
		public void onSearchFormLoaded(bool isReload, string documentPathname)
		{
			populateSearchForm(isReload, !isReload, documentPathname);
		}

		/// <summary>
		/// On reload it rebuilds the tab strip from memory and reruns the current query. With
		/// loadSavedTabs it replaces all tabs with those in the history file beside the primary
		/// index. Either way it then pushes the column widths, sort arrows, verbosity, minimal
		/// mode, licence label and editor font to the view.
		/// </summary>
		public void populateSearchForm(bool isReload, bool loadSavedTabs, string documentPathname)
		{
			if (index != null)
				index.setIndexStatusListener(this);

			if (isReload)
			{
				Settings.PartialLoad();

				List<Tuple<string, bool, bool>> tabData = new List<Tuple<string, bool, bool>>();
				for (int tab = 0; tab < searchContexts.Count; tab++)
				{
					var context = searchContexts[tab];
					// Each tab tuple holds the display text (custom label, or else the query), the
					// lock state, and whether the label is custom.
					tabData.Add(new Tuple<string, bool, bool>(context.label != "" ? context.label : context.query, context.isLocked, context.label != ""));
				}
				searchView.createTabs(selectedTab, tabData);

				clearResults();
				// Results are not kept across a reload, so a non-empty query is searched again and
				// the caret is put at its end.
				if (currentQuery != "")
				{
					onSearch(isNewTab: false, documentPathname);
					searchView.setQuery(currentQuery, currentQuery.Length, 0);
				}
			}
			else if (loadSavedTabs)
			{
				// The live history and all tabs are discarded before loading, so a failed load
				// leaves exactly the one empty fallback tab.
				history.Clear();
				numForwards = 0;
				searchContexts.Clear();
				savedHistoryUnknownMembers = null;

				List<Tuple<string, bool, bool>> tabData = new List<Tuple<string, bool, bool>>();
				try
				{
					using var file = File.OpenText(SearchHelper.getSavedHistoryPathname(index.primaryIndexPathname()));
					var savedHistory = Newtonsoft.Json.JsonConvert.DeserializeObject<SavedHistory>(file.ReadToEnd());
					// An empty file or a missing history array is thrown into the same catch as a
					// read or parse error, so every failure takes the fallback path.
					if (savedHistory == null || savedHistory.history == null)
						throw new Newtonsoft.Json.JsonSerializationException();
					file.Close();

					for (int tab = 0; tab < savedHistory.history.Count; tab++)
					{
						SearchContext newContext = new SearchContext(savedHistory.history[tab]);
						searchContexts.Add(newContext);
						tabData.Add(new Tuple<string, bool, bool>(newContext.label != "" ? newContext.label : newContext.query, newContext.isLocked, newContext.label != ""));
					}

					// Taken as stored in the file, and readFromCurrentContext below uses it to
					// index searchContexts.
					selectedTab = savedHistory.currentTab;
					savedHistoryUnknownMembers = savedHistory.unknownMembers;
				}
                catch (Exception)
                {
					// Any exception, including a missing file, leaves one empty, unlabelled,
					// unlocked tab.
					selectedTab = 0;
					searchContexts.Add(new SearchContext());
					tabData.Add(new Tuple<string, bool, bool>("", false, false));
				}

				searchView.createTabs(selectedTab, tabData);
				// Loads the chosen saved tab into the live fields, including its global toggles
				// and its query.
				readFromCurrentContext();
			}

			updateUiState();
			updateColumnWidths();
			updateSortArrows();
			searchView.setVerbosity(Settings.verbosity);
			searchView.setMinimalMode(Settings.minimalMode);
			searchView.setLicensedTo(Settings.license_label, !Settings.isLicensed);
			updateEditorFont();

			initialUpdateComplete = true;
			searchView.initialUpdateComplete();
		}

		/// <summary>
		/// The font family is always sent empty; a size is sent only when the hit font is
		/// HARDCODED, and 0 otherwise.
		/// </summary>
		private void updateEditorFont()
		{
			string fontFamily = "";
			int fontSize = 0;
			if (Settings.hitFont == HitFont.HARDCODED)
				fontSize = Settings.hitFontSize;
			searchView.setEditorFont(fontFamily, fontSize);
		}

		/// <summary>
		/// Restarting the timer debounces saves: a burst of changes leads to one save two seconds
		/// after the last change.
		/// </summary>
		protected void pendSaveSettings()
		{
			saveSettingsTimer.Stop();
			saveSettingsTimer.Start();
		}

		/// <summary>
		/// Stopping first makes the timer one-shot. Settings.PartialLoad runs before the save, as
		/// it does before every settings write in this class.
		/// </summary>
		private void SaveSettingsTimer_Tick(object? sender, EventArgs e)
		{
			saveSettingsTimer.Stop();
			Settings.PartialLoad();
			Utils.SaveSettingsAsync();
		}

		/// <summary>
		/// The view has already added the tab, so it is not told again. tabNumber is not used: the
		/// new context is always appended at the end and becomes current, starting with the current
		/// query fully selected.
		/// </summary>
		public void onAppendTab(int tabNumber)
		{
			createNewTabContext(tellView: false, restoreContext: true);
		}

		public void onSelectTab(int tabNumber)
		{
			// Writes the old tab back unless it was just closed (-1), so the closed tab's context
			// is not touched.
			if (selectedTab != -1)
				writeToContext(searchContexts[selectedTab]);

			selectedTab = tabNumber;
			SearchContext context = searchContexts[selectedTab];

			readFromCurrentContext();
		}

		/// <summary>
		/// Clearing a label makes the tab show its query again. The selected tab uses the live
		/// currentQuery because its context may be out of date.
		/// </summary>
		public void onRenameTab(int tabNumber, string newLabel)
		{
			searchContexts[tabNumber].label = newLabel;
			if (newLabel == "")
				searchView.setTabLabel(tabNumber, tabNumber == selectedTab ? currentQuery : searchContexts[tabNumber].query);
		}

		/// <summary>
		/// tabIndexes lists old positions in their new order. Example: tabs [A, B, C] with C
		/// selected and tabIndexes [2, 0, 1] give [C, A, B] with selectedTab 0. If the selected tab
		/// was -1, no entry matches and it stays -1.
		/// </summary>
		public void onTabOrderChanged(int[] tabIndexes)
		{
			// The view has already rearranged the tab order, so go through the tabIndexes array as saying which old indexes we want

			int newSelectedTab = -1;
			List<SearchContext> newSearchContexts = new List<SearchContext>();
			foreach (var oldIndex in tabIndexes)
			{
				if (oldIndex == selectedTab)
					newSelectedTab = newSearchContexts.Count;
				newSearchContexts.Add(searchContexts[oldIndex]);
			}
			searchContexts = newSearchContexts;
			selectedTab = newSelectedTab;
		}

		public void onCloseTab(int tabNumber)
		{
			// The last remaining tab is never removed.
			if (searchContexts.Count > 1)
			{
				searchContexts.RemoveAt(tabNumber);
				// Closing the selected tab sets -1 so the following onSelectTab does not write the
				// live state into a context that has been removed. Closing a tab to its left
				// shifts the selection down: with selected 3, closing tab 1 gives 2.
				if (tabNumber == selectedTab)
					selectedTab = -1;
				else if (tabNumber < selectedTab)
					selectedTab--;
			}
		}

		public void onLockTab(int tabNumber)
		{
			// The lock takes effect at once in updateUiState, which disables the search box,
			// buttons and history navigation for the selected tab when it is locked.
			searchContexts[tabNumber].isLocked = true;
			updateUiState();
		}

		public void onUnlockTab(int tabNumber)
		{
			searchContexts[tabNumber].isLocked = false;
			updateUiState();
		}

		/// <summary>
		/// Appends a tab whose context starts with the current query fully selected, saves the old
		/// tab first, and selects the new one. With restoreContext false, the live fields (hits,
		/// list state and so on) carry over unchanged to the new tab.
		/// </summary>
		protected void createNewTabContext(bool tellView, bool restoreContext)
		{
			SearchContext context = new SearchContext();
			context.query = currentQuery;
			context.resultsQuery = resultsQuery;
			context.querySelectionStart = 0;
			context.querySelectionLength = context.query.Length;

			if (tellView)
			{
				searchView.appendTab(currentQuery);
				searchView.focusQuery();
			}

			// Add a new tab.
			if (selectedTab >= 0)
				writeToContext(searchContexts[selectedTab]);
			searchContexts.Add(context);
			// The new tab is always the last one.
			selectedTab = searchContexts.Count - 1;
			if (restoreContext)
				readFromCurrentContext();
		}

		/// <summary>
		/// Forgets the double-tap snapshot and re-enables taking a new one on the next search
		/// through onGoToESS.
		/// </summary>
		public void cancelDoubleTapContext()
		{
			doubleTapContext = null;
			justDoneDoubleTap = false;
		}

		/// <summary>
		/// Stores a changed sort order and, if there are results, reruns resultsQuery (not the
		/// edited box text) in that order with auto-open off, so a single hit is not opened again.
		/// </summary>
		public void onSortOrderChanged(ResultsSortOrder newSortOrder, string documentPathname)
		{
			if (!CrashDialog.emergencyStopWithWarning(OnWarning.OPERATION_NO))
			{
				try
				{
					if (newSortOrder != Settings.sortOrder)
					{
						Settings.sortOrder = newSortOrder;
						pendSaveSettings();
						updateSortArrows();

						if (hits != null)
							doSearch(resultsQuery, newSortOrder, allowAutoOpen: false, documentPathname);
					}
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}
		}

		protected void updateSortArrows()
		{
			searchView.setSortOrder(Settings.sortOrder);
		}

		/// <summary>
		/// Sends the view a map from element id to (enabled, checked). Back is enabled when an
		/// older entry exists and forward when the user has stepped back. Example: three entries
		/// with numForwards 0 enable back and disable forward. A locked tab disables every control
		/// listed.
		/// </summary>
		protected void updateUiState()
		{
			bool isLocked = selectedTab >= 0 && searchContexts[selectedTab].isLocked;
			bool historyBackEnabled = !isLocked && numForwards < history.Count - 1;
			bool historyForwardEnabled = !isLocked && numForwards > 0;
			searchView.setUiState(new Dictionary<string, Tuple<bool, bool>>
				{
					{ "historyBack-button", new Tuple<bool, bool>(historyBackEnabled, false) },
					{ "historyForward-button", new Tuple<bool, bool>(historyForwardEnabled, false) },
					{ "showHints-button", new Tuple<bool, bool>(!isLocked, false) },
					{ "search-box", new Tuple<bool, bool>(!isLocked, false) },
					{ "search-button", new Tuple<bool, bool>(!isLocked, false) },
					{ "searchMenu-button", new Tuple<bool, bool>(!isLocked, false) },
					{ "clearResults-button", new Tuple<bool, bool>(!isLocked, false) },
					{ "case-button", new Tuple<bool, bool>(!isLocked, Settings.isCaseSensitive) },
					{ "phrase-button", new Tuple<bool, bool>(!isLocked, Settings.isPhrase) },
					{ "loose-button", new Tuple<bool, bool>(!isLocked, Settings.isLoose) },
					{ "fuzzy-button", new Tuple<bool, bool>(!isLocked, Settings.isFuzzy) },
				}
			);
		}

		/// <summary>
		/// Widths are applied only after onColumnWidthChange has recorded them in CSS pixels;
		/// before that the view keeps its defaults.
		/// </summary>
		protected void updateColumnWidths()
		{
			if (Settings.columnWidthUnits == "CssPixels")
				searchView.setColumnWidths(Settings.columnWidthFolder, Settings.columnWidthFile, Settings.columnWidthNumber);
		}

		// ISearchQueries

		public void onRpcGoTo(string newQuery, string searchType, string documentPathname)
		{
			// "substring" implies a search as well as substring mode, and "file" only inserts a
			// file filter. The checks run in order: no open solution shows a message, no index
			// shows the unindexed-solution prompt, and an empty search query just focuses the box.
			bool doSearch = searchType == "search" || searchType == "substring";
			bool doFileColon = searchType == "file";
			bool doSubstring = searchType == "substring";
			if (doSearch && (string.IsNullOrEmpty(Program.currentSolutionPathname)))
			{
				_log.Info("onRpcGoTo() with no solution.");
				Utils.MessageBox_Show(
					"You need to have a workspace or a folder open before PelneLin can do its stuff.",
					Constants.ESS, MessageBoxButtons.OK, MessageBoxIcon.Information
				);
				return;
			}
			if (doSearch && index == null)
			{
				_log.Info("onRpcGoTo() with a solution but no index.");
				Program.solutionState.unindexedSolutionPrompt("prompt");
				return;
			}
			if (doSearch && newQuery == "")
			{
				searchView.focusQuery();
				return;
			}

			// SearchHelper.deriveQuery builds the new query from the request, the current document
			// and the current query, and returns the selection to apply.
			newQuery = SearchHelper.deriveQuery(newQuery, documentPathname, currentQuery,
												doSearch, doFileColon, doSubstring,
												out int selectionStart, out int selectionLength
			);

			onGoToESS(newQuery, doSearch, doFileColon, doSubstring, selectionStart, selectionLength, "", documentPathname);
		}

		/// <summary>
		/// Applies a query coming from the IDE. It moves off a locked tab first and may split the
		/// search into a new tab using the double-tap snapshot. Otherwise it runs the search in the
		/// current tab, or for a file filter just leaves the inserted text for further editing.
		/// </summary>
		public void onGoToESS(string newQuery, bool doSearch, bool doFileColon, bool doSubstring, int selectionStart, int selectionLength, string messageText, string documentPathname)
		{
			_log.Debug("SearchController.onGoToESS(newQuery='" + newQuery + "', doSearch=" + (doSearch ? "true" : "false") + ", doFileColon=" + (doFileColon ? "true" : "false") + ", doSubstring=" + (doSubstring ? "true" : "false") + ", messageText='" + messageText + "')");
			// Read before the snapshot below is taken, so the call that takes the snapshot runs an
			// ordinary search and only a later call splits.
			bool doubleTapSearch = doubleTapContext != null;

			// Requires selectedTab to be a valid index.
			if ((doSearch || doFileColon) && searchContexts[selectedTab].isLocked)
			{
				// Find an unlocked tab.
				int tab = selectedTab;
				// Cycles forward with wrap-around to the first unlocked tab. Example: three tabs,
				// tab 1 selected, tab 2 locked and tab 0 unlocked ends at 0. If every tab is
				// locked the loop stops back at selectedTab.
				do
				{
					tab++;
					if (tab == searchContexts.Count)
						tab = 0;
				}
				while (searchContexts[tab].isLocked && tab != selectedTab);

				if (tab != selectedTab)
				{
					// Switch to the unlocked tab.
					// Reuse the same algorithm as onSelectTab() to avoid flicker.
					if (selectedTab != -1)
						writeToContext(searchContexts[selectedTab]);
					selectedTab = tab;
					// The view is told to select the tab here because, unlike onSelectTab, this
					// switch did not start in the view.
					searchView.selectTab(selectedTab);
					readFromCurrentContext();
				}
				else
				{
					// All tabs are locked; add a new tab.
					createNewTabContext(tellView: true, restoreContext: false);
					// Opening a fresh tab counts as the split, so this call does not split again
					// and no snapshot is taken right after it.
					cancelDoubleTapContext();
					justDoneDoubleTap = true;
					doubleTapSearch = false;
				}
			}

			if (doSearch
				&& doubleTapContext == null
				&& !justDoneDoubleTap
			)
			{
				// This is the first Ctrl-Frown/Smile in a while (or ever), so memorise the current tab content as a prototype for the next two created tabs.
				doubleTapContext = new SearchContext();
				// writeToContext does not copy the label, so it is copied separately. isRunning is
				// cleared so that restoring the snapshot later does not show a spinner for a
				// search it does not own.
				writeToContext(doubleTapContext);
				doubleTapContext.label = searchContexts[selectedTab].label;
                doubleTapContext.isRunning = false;
            }

			// An empty query keeps whatever is already in the box.
			if (newQuery != "")
			{
				currentQuery = newQuery;
		
				searchView.focusQuery();
				searchView.setQuery(newQuery, selectionStart, selectionLength);
			}

			if (messageText != "")
			{
				searchView.setResultsMessage("⚠\uFE0F", messageText, "");
			}

			// Split path: the new query goes into a new tab while the previous tab gets back the
			// content captured in the snapshot. No search is started on this path.
			if (doSearch && doubleTapSearch)
			{
				int previousTab = selectedTab;
				SearchContext previousContext = searchContexts[selectedTab];
				if (isSearchRunning)
				{
					// Replace the current tab's search with the "pristine" one, but use a new tab as the destination.
					int currentTabId = previousContext.id;
					createNewTabContext(tellView: true, restoreContext: false);

					previousContext.label = doubleTapContext.label;
					previousContext.query = doubleTapContext.query;
					previousContext.resultsQuery = doubleTapContext.resultsQuery;
					previousContext.querySelectionStart = doubleTapContext.querySelectionStart;
					previousContext.querySelectionLength = doubleTapContext.querySelectionLength;

					// Giving the previous tab's id to the new tab makes the running search's
					// results arrive in the new tab. The previous tab takes a fresh id at the end
					// of this branch.
					searchContexts[selectedTab].id = currentTabId;
					previousContext.isRunning = false;
					searchView.setTabLabel(selectedTab, newQuery);

					// The new tab shows an empty list until the running search's results arrive.
					clearResults();

					previousContext.newId();
				}
				else
				{
					// Use a new tab and replace the existing one's content with the "pristine" one.
					createNewTabContext(tellView: true, restoreContext: false);

					searchView.setTabLabel(selectedTab, newQuery);

					// When idle, the previous slot is replaced outright by the snapshot object. If
					// the snapshot has no custom label, the tab shows its query.
					searchContexts[previousTab] = doubleTapContext;
					if (doubleTapContext.label == "")
						searchView.setTabLabel(previousTab, doubleTapContext.query);
				}

				// The snapshot is used up, and justDoneDoubleTap blocks taking another until
				// cancelDoubleTapContext runs.
				doubleTapContext = null;
				justDoneDoubleTap = true;
			}
			else if (doSearch && newQuery != "")
			{
				// Replace the current tab's results.
				_log.Debug("onGoToESS() nearly done; triggering the search.");
				onSearch(false, documentPathname);
			}
			else if (doFileColon)
			{
				// Do nothing, since we're just inserting a "file:" operator at the insertion point for the user to add more fields before hitting Action.
				_log.Debug("onGoToESS() done; file: filter inserted.");
			}
			else
				searchView.focusQuery();
		}

		/// <summary>
		/// Relabels only the first tab with this id, and only if it has no custom label, because
		/// custom labels take precedence over the query text.
		/// </summary>
		protected void setTabLabelById(int tabId, string label)
		{
			for (int searchTab = 0; searchTab < searchContexts.Count; searchTab++)
			{
				if (searchContexts[searchTab].id == tabId && searchContexts[searchTab].label == "")
				{
					searchView.setTabLabel(searchTab, label);
					break;
				}
			}
		}

		/// <summary>
		/// With isNewTab, a new tab receives the typed query and the search runs there. The
		/// previous tab's query is reset to the text of the results it still holds (or empty if
		/// none), so it keeps showing a consistent query and result set.
		/// </summary>
		public void onSearch(bool isNewTab, string documentPathname)
		{
			if (!CrashDialog.emergencyStopWithWarning(OnWarning.OPERATION_NO))
			{
				try
				{
					if (isNewTab)
					{
						int previousTab = selectedTab;
						string queryText = hits == null ? "" : hits.queryText();
						// restoreContext true loads the new context, which has no hits, so the
						// list is cleared before the search starts.
						createNewTabContext(tellView: true, restoreContext: true);
						SearchContext previousContext = searchContexts[previousTab];
						previousContext.query = queryText;
						previousContext.resultsQuery = queryText;
						previousContext.querySelectionStart = queryText.Length;
						previousContext.querySelectionLength = 0;
					}

					doSearch(currentQuery, Settings.sortOrder, allowAutoOpen: true, documentPathname);
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}
		}

		/// <summary>
		/// Runs a query on a background thread. Any running search is cancelled and awaited first;
		/// a missing index or blank query only sets a message. Results go to the live fields when
		/// their tab is still selected, or into the originating tab's context otherwise, matched by
		/// tab id. Program.semaphore is held while results are applied.
		/// </summary>
		public void doSearch(string query, ResultsSortOrder sortOrder, bool allowAutoOpen, string documentPathname)
		{
			if (isSearchRunning)
			{
				// Cancelling the token as well releases a search that is already waiting on
				// Program.semaphore.
				index.cancelSearch(toTab: 0);
				cancelSearchTokenSource.Cancel();
				// Every tab's search is cancelled, so no other tab is left waiting for one.
				foreach (SearchContext searchContext in searchContexts)
					searchContext.isRunning = false;
				// Blocks the UI thread until the old search thread's finally block runs, so two
				// searches never overlap.
				while (isSearchRunning)
					Thread.Sleep(100);
				searchView.setSpinnerAndStopButton(false);
			}

			// Debug hook: the first of three checkpoints where special trigger queries throw on
			// purpose; see maybeTriggerCrash.
			maybeTriggerCrash(query, "*ESSCRASH*", "*ESSIOCRASH*");

			// An expired trial stops here without changing the list state or the spinner.
			if (!Settings.checkTrialDays())
			{
				// Trial expired
				_log.Info("OnSearch: Trial expired.");
				return;
			}

			if (index == null)
			{
				this.setListState(ResultsListState.NO_INDEX, "");
				return;
			}
			else if (query.Trim() == "")
			{
				this.setListState(ResultsListState.NO_QUERY, "");
				return;
			}

			// A null document path is passed to the search as empty.
			string currentPath = documentPathname ?? "";

			// Start time in ticks, used to report the elapsed time in the hit-count text.
			long startTime = DateTime.Now.Ticks;
			string searchQuery = query;
			bool workLikeGrep = Settings.workLikeGrep;
			// The tab id is captured now so results can be routed even if the user switches or
			// reorders tabs while the search runs.
			int searchTabId = searchContexts[selectedTab].id;
			// The parser is built on the UI thread from the current toggles, so toggles changed
			// during the search do not affect it.
			var parser = new ESSQueryParser(Settings.isPhrase, Settings.isCaseSensitive, Settings.isLoose, Settings.isFuzzy);

			// The flag and token are set before the thread starts, so a stop or new search issued
			// at once can see and cancel it.
			this.isSearchRunning = true;
			this.cancelSearchTokenSource = new CancellationTokenSource();

			searchView.setSpinnerAndStopButton(true);

			// Suppresses display of any suggestions still being built, so the list does not pop up
			// over a running search.
			suggestInterrupt.Set();

			Thread t = new Thread(() =>
			{
				if (!CrashDialog.emergencyStop)
				{
					// searchCancelled decides whether results are applied and whether the spinner
					// is turned off here, because a cancelled search is superseded by another.
					bool searchCancelled = false;
					// Tracks whether Program.semaphore was acquired, so the finally block releases
					// it only in that case.
					bool searchSemaphoreTaken = false;
					try
					{
						maybeTriggerCrash(query, "*ESSCRASH2*", "*ESSIOCRASH2*");

						ESSHitCollector sc = null;
						queryWarning = "";
						int recordsFound = 0;
						try
						{
							// Returns null when no collector is produced; recordsFound and
							// queryWarning are filled through ref parameters.
							sc = index.compositeSearch(0, searchQuery, currentPath, workLikeGrep, sortOrder, parser, ref queryWarning, ref recordsFound);
						}
						catch (CancelSearchException)
						{
							searchCancelled = true;
						}

						if (!CrashDialog.emergencyStop)
						{
							try
							{
								try
								{
									if (!searchCancelled)
									{
										// Waiting with the search's token means a cancel during
										// the wait throws OperationCanceledException, handled as a
										// cancellation.
										Program.semaphore.Wait(cancelSearchTokenSource.Token);
										searchSemaphoreTaken = true;
									}
								}
								catch (OperationCanceledException)
								{
									searchCancelled = true;
								}

								maybeTriggerCrash(query, "*ESSCRASH3*", "*ESSIOCRASH3*");

								if (!searchCancelled)
									searchView.setSpinnerAndStopButton(false);
                                // A null collector with recordsFound above zero is reported as out
                                // of memory; otherwise nothing is shown.
                                if (sc == null)
                                {
                                    if (!searchCancelled)
                                    {
                                        if (recordsFound > 0)
                                        {
                                            _log.Warn("Search for [" + searchQuery + "] ran out of memory after collecting " + recordsFound + " hits.");
                                            this.setListState(ResultsListState.OUT_OF_MEMORY, queryWarning);
                                        }
                                    }
                                }
                                else
								{
									if (!searchCancelled)
									{
										// The user has moved to another tab, so results go into
										// the context whose id matches and the live fields are
										// left alone.
										if (searchTabId != searchContexts[selectedTab].id)
										{
											// Store this search's results in its original tab's context.
											foreach (SearchContext searchContext in searchContexts)
											{
												if (searchContext.id == searchTabId)
												{
													searchContext.isRunning = false;
													searchContext.hits = sc;
													searchContext.resultsQuery = searchQuery;
													// Sets the stored list state from the hit count:
													// RESULTS for at least one hit, NO_HITS for none.
													searchContext.resultListState = sc == null || sc.length() == 0 ? ResultsListState.NO_HITS : ResultsListState.RESULTS;
													searchContext.resultsSelectedIndex = -1;
													searchContext.resultsTopIndex = 0;
													searchContext.numHitsText = SearchHelper.buildNumHitsText(sc, DateTime.Now.Ticks - startTime);
													// Here recordsFound above zero produces the "gave
													// up" warning, with a phrase hint when that tab has
													// phrase mode off.
													if (recordsFound > 0)
                                                    {
														searchContext.warningMessage = "Gave up after one million hits.";
														if (!searchContext.isPhrase)
															searchContext.warningMessage += "  (Did you mean to search for a phrase?)";
													}
													else
														searchContext.warningMessage = queryWarning;

                                                    // Updates that tab's own history and forward count,
                                                    // not the live ones.
                                                    addToHistory(ref searchContext.history, ref searchContext.numForwards, searchQuery);
                                                    setTabLabelById(searchTabId, searchQuery);
													break;
												}
											}
										}
										else
										{
											// Results for the selected tab go straight into the
											// live fields.
											hits = sc;
											selectedResult = -1;
											resultsQuery = searchQuery;
											// The collector's sort order is adopted as the global
											// setting and saved.
											if (sc.sortOrder() != Settings.sortOrder)
											{
												Settings.sortOrder = sc.sortOrder();
												this.pendSaveSettings();
											}

											// Cached rows belonged to the old hits and must not be
											// reused.
											clearResultCaches();

											if (sc.length() == 0)
											{
												this.setListState(ResultsListState.NO_HITS, queryWarning);
											}
											else
											{
												// recordsFound above zero with a non-empty collector
												// appends the "gave up" note to the warning.
												if (recordsFound > 0)
                                                {
													queryWarning += " Gave up after one million hits.";
                                                    if (!Settings.isPhrase)
														queryWarning += "  (Did you mean to search for a phrase?)";
                                                }

                                                this.setListState(ResultsListState.RESULTS, queryWarning);
											}

											numHitsText = SearchHelper.buildNumHitsText(hits, DateTime.Now.Ticks - startTime);
											// Sends the first 100 rows with the new hit-count
											// text.
											onNeedResults(0, 100, false, numHitsText);

											addToHistory(searchQuery);
											setTabLabelById(searchTabId, searchQuery);
                                            updateUiState();

											// Opens the only hit when the matching setting allows
											// it: openSingleHitFilter for position-less
											// (filter-only) results, openSingleHitSearch for
											// positional ones.
											if (hits.length() == 1 && allowAutoOpen)
											{
												// If it's a non-positional hit then "open single result" is really about the Enter key;
												// and if it's a positional hit then it's more to do with multiple hits in a file than one-hit-wonders.
												if (hits.isIgnoringPositions() && Settings.openSingleHitFilter
													|| !hits.isIgnoringPositions() && Settings.openSingleHitSearch)
												{
													selectAndOpenResult(0, 0, true);
												}
											}
										}
									}
								}
							}
							catch (Exception ex) // Because it's a main entry point for Thread.Start()
							{
								CrashDialog.ShowCrashDialog_Fatal(ex);
							}
						}
					}
					catch (Exception ex) // Because it's a main entry point for Thread.Start()
					{
						CrashDialog.ShowCrashDialog_Fatal(ex);
					}
					finally
					{
						// Always cleared, even after an exception, so UI-thread polling loops
						// waiting on it can finish.
						this.isSearchRunning = false;
						if (!searchCancelled) // If a search was cancelled then another search's results are about to arrive and turn off the spinner.
							searchView.setSpinnerAndStopButton(false);
                        // Released only if acquired, so a cancelled wait does not release a slot
                        // it never took.
                        if (searchSemaphoreTaken)
							Program.semaphore.Release();
					}
				}
			});
			t.Name = "ESS Search";
			t.IsBackground = true;
			t.Start();
		}

		/// <summary>
		/// Test hook that throws on purpose when the query equals one of the given trigger strings:
		/// an integer division by zero for the plain trigger, and opening an index reader in a
		/// directory that is not expected to exist for the I/O trigger. Any other query does
		/// nothing.
		/// </summary>
		private static void maybeTriggerCrash(string query, string plainTrigger, string ioTrigger)
		{
			if (query == plainTrigger || query == ioTrigger)
			{
				if (query == plainTrigger)
				{
					int i = 1;
					int j = 0;
					int k = i / j;
				}
				else
				{
					using (FSDirectory directory
						= FSDirectory.Open(new System.IO.DirectoryInfo(@"c:\this\does\not\exist\or\at\least\it\would\be\most\odd\if\it\did")))
					{
						using (IndexReader indexReader = DirectoryReader.Open(directory))
						{
						}
					}
				}
			}
		}

		/// <summary>
		/// Asks the index to stop and shows the search as stopped. Unlike doSearch, it does not
		/// cancel the token or wait, so the UI thread returns at once and the search thread clears
		/// isSearchRunning itself.
		/// </summary>
		public void onStop()
		{
			if (isSearchRunning)
			{
				index.cancelSearch(toTab: 0);
				foreach (SearchContext searchContext in searchContexts)
					searchContext.isRunning = false;
				searchView.setSpinnerAndStopButton(false);
				// The search shuts up shop and reports its progress, then the UI finishes the job.
			}
		}

		// ResultsList

		private void setListState(ResultsListState state, string additionalWarning)
		{
			// Every state change clears the result caches. The partial-results note is added only
			// for RESULTS and NO_HITS on an index that is not yet built. Each empty-list state has
			// its own message; any other state shows just the warning, with the warning icon only
			// when there is one.
			clearResultCaches();
			this.listState = state;
			needPartialResultsWarning = index != null && index.isntYetBuilt() && (listState == ResultsListState.RESULTS || listState == ResultsListState.NO_HITS);

			string warning = additionalWarning;
			warning += needPartialResultsWarning ? " (Partial results - incomplete index)" : "";

			if (listState == ResultsListState.NO_HITS)
			{
				string message = "No hits: " + currentQuery + " (Case " + (Settings.isCaseSensitive ? "On" : "Off") + ",  Phrase " + (Settings.isPhrase ? "On" : "Off") + ").";
				searchView.setResultsMessage("⚠\uFE0F", message, warning);
			}
			else if (listState == ResultsListState.NO_INDEX)
			{
				searchView.setResultsMessage("⚠\uFE0F", "There is no index loaded.  You can use \"More / Enable...\" to create one.", warning);
			}
			else if (listState == ResultsListState.NO_QUERY)
			{
				searchView.setResultsMessage("⚠\uFE0F", "Please enter a search term.", warning);
			}
			else if (listState == ResultsListState.NO_QUERY_JUST_FILTERS)
			{
				searchView.setResultsMessage("⚠\uFE0F", "Please enter a search term as well as a filter.", warning);
			}
			else if (listState == ResultsListState.OUT_OF_MEMORY)
			{
				searchView.setResultsMessage("⚠\uFE0F", "Out of memory.  Try a more specific search, or close some search tabs.", warning);
			}
            else
            {
				searchView.setResultsMessage(warning == "" ? "" : "⚠\uFE0F", "", warning);
			}
		}

		/// <summary>
		/// Rendered rows keyed by hit index, filled by onNeedResults and cleared when it holds more
		/// than 1000 entries or whenever the list state changes.
		/// </summary>
		protected Dictionary<int, Result> resultsCache = new Dictionary<int, Result>();
		/// <summary>
		/// Values are the chosen position within a hit (the subresult), set by selectAndOpenResult
		/// and read by onNeedResults, openFile and the navigation methods; a missing key means
		/// subresult 0.
		/// </summary>
		protected Dictionary<int, int> resultSubresults = new Dictionary<int, int>(); // Maps index in 'hits' to index in 'resultsCache'.

		protected void clearResultCaches()
		{
			resultsCache.Clear();
			resultSubresults.Clear();
		}

		/// <summary>
		/// Records one index's status and then redraws the combined status. The highest
		/// SearchFormStatusText value across all indexes wins, and the arguments of the indexes in
		/// that state are merged. For example, two indexes in UPDATING_SEARCH_TAB reporting 40 and
		/// 60 show 50.
		/// </summary>
		public void setIndexStatus(string indexId, SearchFormStatusText whichText, int textArg1, int tipArg1, int tipArg2)
		{
			if (!CrashDialog.emergencyStop)
			{
				try
				{
					if (index == null && whichText != SearchFormStatusText.UNINITIALIZED)
						return; // Because triggered by a setTimeout() scheduled before the index was closed.

					// Store the most important state.
					SearchFormStatusText statusFormStatus = SearchFormStatusText.READY;

					// Remove rather than null a closed index, so that readyness for the rest of the indexes isn't overridden.
					if (whichText == SearchFormStatusText.UNINITIALIZED)
					{
						// A closed index is removed rather than kept, so its UNINITIALIZED value
						// does not outrank the others. READY is the starting point, so an empty
						// map shows READY or UNINITIALIZED.
						statusFormStatus = SearchFormStatusText.UNINITIALIZED;
						statuses.Remove(indexId);
					}
					else
					{
						// The first report from an index creates its entry; later reports
						// overwrite it in place.
						if (!statuses.TryGetValue(indexId, out StatusArgs? args))
						{
							args = new StatusArgs();
							statuses[indexId] = args;
						}

						args.whichText = whichText;
						args.textArg1 = textArg1;
						args.tipArg1 = tipArg1;
						args.tipArg2 = tipArg2;
					}

					foreach (StatusArgs statusArgs in statuses.Values)
					{
						if (statusArgs.whichText > statusFormStatus)
							statusFormStatus = statusArgs.whichText;
					}
				
					int count = 0;
					// The parameters are reused as accumulators, so the caller's values only reach
					// the display through the stored entry.
					textArg1 = tipArg1 = tipArg2 = 0;
					foreach (StatusArgs statusArgs in statuses.Values)
					{
						if (statusArgs.whichText == statusFormStatus)
						{
							count++;
							if (statusFormStatus == SearchFormStatusText.RESULTS_RECEIVED)
								textArg1 = Math.Max(textArg1, statusArgs.textArg1);
							else if (statusFormStatus == SearchFormStatusText.UPDATING_SEARCH_TAB)
								textArg1 += statusArgs.textArg1;
							else if (statusFormStatus == SearchFormStatusText.SCANNING || statusFormStatus == SearchFormStatusText.UPDATING)
							{
								tipArg1 += statusArgs.tipArg1;
								tipArg2 += statusArgs.tipArg2;
							}
						}
					}

					// UPDATING_SEARCH_TAB values were summed above and are averaged here.
					// RESULTS_RECEIVED takes the maximum, and SCANNING and UPDATING add their
					// tooltip counts.
					if (statusFormStatus == SearchFormStatusText.UPDATING_SEARCH_TAB && count > 0)
						textArg1 /= count;

					string update = "";
					string tip = "";
					CoreUtils.getStatusText(statusFormStatus, textArg1, tipArg1, tipArg2, ref update, ref tip);

					searchView.setIndexStatus(update, tip);
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}
		}

		public void updatePartialResultsWarning()
		{
			// Search form doesn't show partial results warnings for now, due to screen real estate constraints, though it would be useful.
		}

		/// <summary>
		/// Same as the four-argument form with no hit-status text, so the short hits text is not
		/// refreshed.
		/// </summary>
		public void onNeedResults(int start, int length, bool replace)
		{
			onNeedResults(start, length, replace, "");
		}

		/// <summary>
		/// Renders rows start to start+length-1 and sends them to the view together with the total
		/// hit count. The count is clamped: with 250 hits, start 200 and length 100 gives 50 rows,
		/// and a start past the end gives none. With no hits an empty array is sent.
		/// </summary>
		public void onNeedResults(int start, int length, bool replace, string newHitsStatus)
		{
			int totalNumberOfResults = hits == null ? 0 : hits.length();
			int numStrings = Math.Max(0, Math.Min(length, totalNumberOfResults - start));

			// Build an array of results, one entry per line.
			string[] results = new string[numStrings];
			if (hits != null)
			{
				for (int i = 0; i < numStrings; i++)
				{
					int subresult = 0;
					// TryGetValue leaves 0 when no subresult has been chosen for this hit.
					resultSubresults.TryGetValue(start + i, out subresult);

					// Give a slightly less slow-on-multiple-requests experience by caching the last 1000 or so most recent results.
					Result item = null;
					// A cached row is reused as is; selectAndOpenResult removes a row's entry when
					// its subresult changes so it is rebuilt.
					if (!resultsCache.TryGetValue(start + i, out item))
					{
						item = Searcher.buildVirtualItem(hits, start + i, subresult, true, Settings.verbosity, includeChunk: false, chunkCache, resultsCache);
						resultsCache[start + i] = item;
					}

					// All positions within this hit; their count is shown in front of the line
					// number.
					int[][] subresults = item.allSubresults();

					bool isFirstForFolder = item.isFirstForFolder;
					bool isFirstForFile = item.isFirstForFile;
					bool isFirstForLine = item.isFirstForLine;
					string folder = item.columnValues[Cols.FOLDER];
					string file = item.columnValues[Cols.FILE];
					// & is escaped before <, so the & in a newly inserted &lt; is not escaped a
					// second time.
					string escapedFile = file.Replace("&", "&amp;").Replace("<", "&lt;");
					file = "<span class='file-icon file-icon-type-[file-icon-type]'></span> " + escapedFile;
					// Position-less (filter-only) results have no line number column.
					string number = hits.isIgnoringPositions() ? "" : item.columnValues[Cols.LINE];
					if (subresults.Length > 1)
					{
						number = "<span class='dim-result'>" + subresults.Length + ":</span>\u00A0\u00A0" + number;
					}
					var snippetJson = item.toSnippetJson(subresult, Settings.stripResultLeadingSpace);
					// A positional hit whose location is gone shows a message asking for the
					// search to be rerun, instead of a snippet.
					if (!hits.isIgnoringPositions() && !item.hasLocation())
					{
						number = "";
						snippetJson = SnippetJson.message("(This file has been re-indexed since you ran this search; please run the search again.)");
					}

					// Seven fields joined by |: the three first-for-folder/file/line flags,
					// folder, file markup, number and snippet JSON. The snippet comes last.
					results[i] = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}", isFirstForFolder, isFirstForFile, isFirstForLine, folder, file, number, snippetJson);
				}

				// Don't let the results cache grow indefinitely - a single search could require megabytes of results cache.
				if (resultsCache.Count > 1000)
					resultsCache.Clear();
			}

			searchView.addResults(start, results, replace, newHitsStatus, totalNumberOfResults);
			// The short hit summary is refreshed only when a new status text was supplied.
			if (!string.IsNullOrEmpty(newHitsStatus))
				searchView.setShortHitsText(SearchHelper.buildShortHitsText(hits));
		}

        public void onClearResults()
		{
			clearResults();
		}

		/// <summary>
		/// Keeps currentQuery in step with the box; suggestions are recomputed only when the view
		/// asks for them.
		/// </summary>
		public void onQueryChanged(string query, int caretPos, bool triggerSuggest)
		{
			currentQuery = query;
            if (triggerSuggest)
				this.triggerSuggest(caretPos, false);
        }

		/// <summary>
		/// Appends the hint after the trimmed query with one space. The selection is given relative
		/// to the hint. Example: "foo " plus hint "dir:x" with selectionStart 5 gives "foo dir:x"
		/// and caret 9, the end.
		/// </summary>
		public void addHint(string hint, int selectionStart, int selectionLength)
		{
			currentQuery = currentQuery == "" ? hint : currentQuery.TrimEnd() + " " + hint;
			searchView.setQuery(currentQuery, currentQuery.Length - hint.Length + selectionStart, selectionLength);
		}

		public void onDeleteFilters(int caretPos)
		{
			// SearchHelper.deleteFilters edits the query and caret through ref parameters; the
			// result is pushed back to the box.
			SearchHelper.deleteFilters(ref currentQuery, ref caretPos);
			searchView.setQuery(currentQuery, caretPos, 0);
		}

		// Suggestions

		public void onShowSuggestions(int caretPos)
		{
			// Same path as typing, except the first suggestion is never highlighted.
			triggerSuggest(caretPos, false);
		}

		/// <summary>
		/// Set by triggerSuggest to wake the worker for a new request; the worker resets it before
		/// reading the request.
		/// </summary>
		protected ManualResetEvent suggestGo = new ManualResetEvent(false);
		/// <summary>
		/// Set when a search starts or scope suggestions are shown, to stop the worker from
		/// displaying its current results; reset when a new request is posted.
		/// </summary>
		protected ManualResetEvent suggestInterrupt = new ManualResetEvent(false);
		/// <summary>
		/// Replaced by each startSuggestThread; set by closeAllIndexes to end the worker.
		/// </summary>
		protected ManualResetEvent suggestStop = new ManualResetEvent(false);
		/// <summary>
		/// Set by the worker as it exits; closeAllIndexes waits on it for up to one second and then
		/// resets it.
		/// </summary>
		protected ManualResetEvent suggestStopped = new ManualResetEvent(false);

		/// <summary>
		/// Finds the query token under the caret and either shows scope suggestions at once or
		/// posts a request to the suggestion worker. An empty query, no index, or no token under
		/// the caret hides the list.
		/// </summary>
		private void triggerSuggest(int caretPos, bool highlightFirstTerm)
		{
			if (currentQuery == "" || index == null)
			{
				hideSuggestList();
				return;
			}

			SuggestRequest request = new SuggestRequest();
			request.suggestKey = "";

			// Work out what kind of suggestion might help.
			int prefixCharsRemoved = currentQuery.Length - currentQuery.TrimStart().Length;
			// Query-part positions are handled relative to the query without its leading
			// whitespace, so the caret is shifted into that frame here and shifted back when a
			// token start is stored. Example: "  foo" with caret 5 becomes 3.
			caretPos -= prefixCharsRemoved;

			// Find the part of the query that matches the caret.
			List<ESSQueryPart> queryParts = SearchHelper.getQueryParts(currentQuery);
			ESSQueryPart? foundPart = null;
			foreach (ESSQueryPart potentialPart in queryParts)
			{
				// The end position counts as inside, so a caret right after "foo" (start 0, length
				// 3, caret 3) still selects that part.
				if (potentialPart.startChar <= caretPos && caretPos <= potentialPart.startChar + potentialPart.text.Length)
				{
					foundPart = potentialPart;
					break;
				}
			}

			// Special-case in: suggestions because that's not its own "field", it's just meta-text around a hardcoded field.
			string queryBeforeCaret = currentQuery.Substring(0, Math.Min(Math.Max(caretPos + prefixCharsRemoved, 0), currentQuery.Length));
			// Matches when the text just before the caret ends in "in:", optionally with - or +,
			// at the start or after whitespace. Scope suggestions are then offered with an empty
			// key.
			if (scopeFilterStartRE.IsMatch(queryBeforeCaret))
			{
				// Don't propose that the scope goes into a phrase:
				bool inQuotes = queryBeforeCaret.Split('"').Length % 2 == 0;
				// An odd number of quote characters before the caret yields an even number of
				// pieces, meaning the caret is inside a phrase. Example: "\"a in:" splits into 2
				// pieces, so no scope suggestions are offered.
				if (!inQuotes)
				{
					request.suggestTokenStart = caretPos + prefixCharsRemoved;
					request.suggestTokenLength = 0;
					request.suggestField = "in";
					showScopeSuggestions(request);
					return; // Our work is done.
				}
			}

			// Make that matched part the suggest request at some appropriate point.
			if (foundPart != null)
			{
				foreach (ESSQueryPartToken token in foundPart.tokens)
				{
					// Token positions are relative to their part, so the caret is rebased to the
					// part's start, and the same end-inclusive test is used.
					int tokenCaretPos = caretPos - foundPart.startChar;
					if (token.startChar <= tokenCaretPos && tokenCaretPos <= token.startChar + token.text.Length)
					{
						request.suggestKey = token.text; // Not including surrounding quotes, if any
						// Stored in the untrimmed frame, so onSuggestSelect can splice directly
						// into currentQuery.
						request.suggestTokenStart = foundPart.startChar + token.startChar + prefixCharsRemoved;
						request.suggestTokenLength = token.text.Length; // Including surrounding quotes, if any
						break;
					}
				}
			}
			// suggestKey is only non-empty when a part was found, so foundPart is set whenever
			// this test reaches its second half.
			if (request.suggestKey != "" && foundPart.field == "in")
			{
				request.suggestField = "in"; // Special-case in: suggestions because that's not its own "field", it's just meta-text around a hardcoded field.
				showScopeSuggestions(request);
				return; // Our work is done.
			}

			// If we can, set up to run a suggest operation.
			if (request.suggestKey != "")
			{
				// The request is stored before suggestGo is set so the worker reads the new
				// request, not the old one.
				request.suggestField = foundPart.field;
				currentSuggestRequest = request;
				highlightFirstSuggestion = highlightFirstTerm;
				suggestInterrupt.Reset();
				suggestGo.Set();
			}
			else
				hideSuggestList();
		}

		/// <summary>
		/// Fixed scope names offered after "in:"; no index lookup is needed.
		/// </summary>
		private static readonly string[] scopeNames = new string[] { "code", "comment", "string" };
		private static readonly Regex scopeFilterStartRE = new Regex("(^|\\s)[-+]?in:$");

		/// <summary>
		/// Shows the scope names that start with the key, ignoring case; an empty key from the
		/// "in:" pattern matches all three. It also becomes currentSuggestRequest so a chosen scope
		/// is spliced at the right place.
		/// </summary>
		private void showScopeSuggestions(SuggestRequest suggestRequest)
		{
			suggestInterrupt.Set(); // Interrupt whatever suggest operation is underway.

			currentSuggestRequest = suggestRequest;

			List<string> matchingScopeNames = new List<string>();
			foreach (string scopeName in scopeNames)
			{
				if (scopeName.StartsWith(suggestRequest.suggestKey, StringComparison.OrdinalIgnoreCase))
					matchingScopeNames.Add(scopeName);
			}

			if (matchingScopeNames.Count == 0)
			{
				hideSuggestList();
			}
			else
			{
				searchView.showSuggestions(matchingScopeNames.ToArray(), highlight: false);
			}
		}

		/// <summary>
		/// Called on the suggestion worker thread. An emptied query or an empty term list hides
		/// suggestions and clears the highlight flag.
		/// </summary>
		private void showSuggestList(List<string> combinedTerms)
		{
			if (currentQuery == "")
			{
				highlightFirstSuggestion = false;
				return;
			}

			if (combinedTerms.Count == 0)
			{
				hideSuggestList();
				highlightFirstSuggestion = false;
			}
			else
			{
				List<string> bareTerms = new List<string>();
				foreach (string combinedTerm in combinedTerms)
				{
					// Each term is taken as space-separated fields, and only the second is shown.
					var terms = combinedTerm.Split(' ');
					bareTerms.Add(terms[1]);
				}
				searchView.showSuggestions(bareTerms.ToArray(), highlightFirstSuggestion);
			}
		}

		private void hideSuggestList()
		{
			searchView.hideSuggestions();
		}

		// IResultsList

		public void onSearchOptionChecked(string buttonId, bool isChecked, string documentPathname)
		{
			// Any button id, including one not listed, saves settings and reruns the search with
			// the current query; only a phrase change also re-renders the query markup.
			switch (buttonId)
			{
				case "case-button":
	                Settings.isCaseSensitive = isChecked;
					break;
				case "phrase-button":
	                Settings.isPhrase = isChecked;
					break;
				case "loose-button":
	                Settings.isLoose = isChecked;
					break;
				case "fuzzy-button":
	                Settings.isFuzzy = isChecked;
					break;
            }

			pendSaveSettings();

			if (buttonId == "phrase-button")
				searchView.updateQueryHtml();

			onSearch(false, documentPathname);
		}

		/// <summary>
		/// Rows already in the DOM must be redrawn in the new verbosity, so the cache is dropped
		/// and those rows are re-requested in place; a zero length redraws nothing.
		/// </summary>
		public void onVerbosityChange(int newVerbosity, int domResultsStart, int domResultsLength)
		{
			Settings.verbosity = newVerbosity;
			pendSaveSettings();

			// Redisplay the visible results, since we're told the DOM only has them when it calls us.
			// Partially a performance thing - when we switch the verbosity level we redisplay all the results,
			// and then it would be a shame if the DOM notifications for the results coming into view caused us to need
			// to do that all over again.
			if (domResultsLength > 0)
			{
				resultsCache.Clear();
				onNeedResults(domResultsStart, domResultsLength, false);
			}
		}

		public void onMinimalModeChange(bool isMinimal)
		{
			Settings.minimalMode = isMinimal;
			pendSaveSettings();
		}

		/// <summary>
		/// Marking the units as CssPixels is what lets updateColumnWidths apply these values on the
		/// next form load.
		/// </summary>
		public void onColumnWidthChange(int folderWidth, int fileWidth, int lineWidth)
		{
			Settings.columnWidthUnits = "CssPixels";
			Settings.columnWidthFolder = folderWidth;
			Settings.columnWidthFile = fileWidth;
			Settings.columnWidthNumber = lineWidth;
			pendSaveSettings();
		}

		/// <summary>
		/// Moves the selection to the first match for the prefix and scrolls to it; with no match
		/// the selection is left unchanged and false is returned.
		/// </summary>
		protected bool selectFromPrefix(string prefix)
		{
			int item = findItemFromPrefix(prefix);
			if (item >= 0)
			{
				selectedResult = item;
				searchView.selectResult(selectedResult, true);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns the first hit at or after the start point whose sort column begins with the
		/// prefix, or -1. Path sorts use a linear scan of folder-first rows; the other sorts use a
		/// binary search, since hits are ordered by that column. Requires hits to be non-null.
		/// </summary>
		protected int findItemFromPrefix(string prefix)
        {
			// Matching ignores case and treats both separator characters alike.
			prefix = prefix.ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

			int startIndex = selectedResult >= 0 ? selectedResult : 0;
			// A one-character prefix starts one row after the selection, so typing the same first
			// letter again moves to the next match. Example: selected 5, prefix "b" starts at 6.
			if (prefix.Length == 1 && selectedResult >= 0 && startIndex < hits.length() - 1)
				startIndex = startIndex + 1;

			if (Settings.sortOrder == ResultsSortOrder.ALPHABETICAL_BY_PATH
				|| Settings.sortOrder == ResultsSortOrder.REVERSE_ALPHABETICAL_BY_PATH)
			{
				// Leading separators are dropped, and a folder matches if it starts with the
				// prefix or has a nested component starting with it.
				prefix = prefix.TrimStart(Path.DirectorySeparatorChar);
				for (int item = startIndex; item < hits.length(); item++)
				{
					if (hits.isFirstForFolder(item))
					{
						string folder = _getSortColumnValue(item).ToLower();
						if (folder.StartsWith(prefix))
							return item;
						string nestedKey = Path.DirectorySeparatorChar + prefix;
						if (folder.IndexOf(nestedKey) != -1)
							return item;
					}
				}
				return -1;
			}
			else
			{
				// 1 for ascending and -1 for reverse orders flips the comparison so the same
				// binary search works both ways.
				int ascending = ((Settings.sortOrder == ResultsSortOrder.ALPHABETICAL_BY_FILENAME)
					|| (Settings.sortOrder == ResultsSortOrder.ALPHABETICAL_BY_PATH)
					|| (Settings.sortOrder == ResultsSortOrder.ALPHABETICAL_BY_EXTENSION))
					? 1 : -1;

				int min = startIndex;
				int max = hits.length();
				int mid = min + (max - min) / 2;
				while (min < max)
				{
					string value = _getSortColumnValue(mid);
					string start = value.Substring(0, Math.Min(value.Length, prefix.Length)).ToLower();
					int comp = prefix.CompareTo(start) * ascending;
					// On a match, if the row before also matches (and lies inside the searched
					// range), the search keeps going left to find the first match. Example: file
					// names [apple, banana, bar, cat] with prefix "ba" first hits "bar" at 2, sees
					// "banana" also matches, moves left and returns 1.
					if (comp == 0 && mid > 0 && mid > startIndex)
					{
						string prevValue = _getSortColumnValue(mid - 1);
						string prevStart = prevValue.Substring(0, Math.Min(prevValue.Length, prefix.Length)).ToLower();
						if (prefix.CompareTo(prevStart) * ascending == 0)
							comp = -1;
					}
					if (comp == 0)
						return mid;
					else if (comp > 0)
					{
						min = mid + 1;
						mid = min + (max - min) / 2;
					}
					else
					{
						max = mid;
						mid = min + (mid - min) / 2;
					}
				}
				return -1;
			}
        }

		/// <summary>
		/// Column text the results are sorted by: file name for filename sorts, directory for path
		/// sorts, and the extension for every other order.
		/// </summary>
		protected string _getSortColumnValue(int itemIndex)
        {
			string path = hits.path(itemIndex);
			if (Settings.sortOrder == ResultsSortOrder.ALPHABETICAL_BY_FILENAME
				|| Settings.sortOrder == ResultsSortOrder.REVERSE_ALPHABETICAL_BY_FILENAME)
			{
				return Path.GetFileName(path);
			}
			else if (Settings.sortOrder == ResultsSortOrder.ALPHABETICAL_BY_PATH
						|| Settings.sortOrder == ResultsSortOrder.REVERSE_ALPHABETICAL_BY_PATH)
			{
				return Path.GetDirectoryName(path);
			}
			else
			{
				return Path.GetExtension(path);
			}
		}

		public void onSelectResult(int resultIndex)
		{
			selectedResult = resultIndex;
		}

		public void onResultsScroll(int topIndex)
		{
			resultsTopIndex = topIndex;
		}

		/// <summary>
		/// Deletes one hit, or every hit of its file or folder when the scope is "file" or
		/// "folder". The selection is clamped to the new last row, and an emptied list goes BLANK.
		/// </summary>
		public void onDeleteResults(string scope, int resultIndex)
		{
			hits.delete(resultIndex, scope == "file", scope == "folder");
			clearResultCaches();

			if (hits.length() > 0)
			{
				selectedResult = Math.Min(selectedResult, hits.length() - 1);
				searchView.selectResult(selectedResult, false);
            }
            else
            {
				setListState(ResultsListState.BLANK, "");
			}
        }

		/// <summary>
		/// Text typed so far for type-to-find in the results list; cleared when the incremental
		/// timer fires.
		/// </summary>
		protected string incrementalSearchPrefix = "";
		protected string incrementalSearchIcon = "";
		/// <summary>
		/// One entry per typed character: the icon and selected row from before that character, so
		/// Backspace can restore both.
		/// </summary>
		protected List<Tuple<string, int>> incrementalSearchLineStack = new List<Tuple<string, int>>();
		public void onResultsInput(string input)
		{
			// A space with nothing typed yet opens the selected result instead of searching.
			if (input == " " && incrementalSearchPrefix.Length == 0)
			{
				if (listState == ResultsListState.RESULTS)
				{
					if (selectedResult >= 0)
						onOpenFile(selectedResult);
				}
				return;
			}

			if (listState == ResultsListState.RESULTS)
			{
				if (input != " " || incrementalSearchPrefix.Length > 0)
				{
					// Path sorts match folders and other sorts match file names; the flag only
					// picks which header shows the prefix.
					bool matchesFolder
						= (Settings.sortOrder == ResultsSortOrder.ALPHABETICAL_BY_PATH
									|| Settings.sortOrder == ResultsSortOrder.REVERSE_ALPHABETICAL_BY_PATH);
					bool matchesExtension
						= (Settings.sortOrder == ResultsSortOrder.ALPHABETICAL_BY_EXTENSION
									|| Settings.sortOrder == ResultsSortOrder.REVERSE_ALPHABETICAL_BY_EXTENSION);
					string extensionPrefix = "";
					string icon = "";
					if (input == "Backspace")
					{
						if (incrementalSearchPrefix.Length > 0)
						{
							incrementalSearchPrefix = incrementalSearchPrefix.Substring(0, incrementalSearchPrefix.Length - 1);
							// Under extension sorts a "." is shown and searched in front of the
							// prefix unless the user typed one. Example: typing "cs" searches
							// ".cs".
							extensionPrefix = matchesExtension && incrementalSearchPrefix.Length > 0 && !incrementalSearchPrefix.StartsWith(".") ? "." : "";
							// Pops the state saved for the character just removed and restores the
							// row and icon from before it. Backspace on an empty prefix only
							// redraws the header with no icon.
							var lastEntry = incrementalSearchLineStack[incrementalSearchLineStack.Count - 1];
							incrementalSearchLineStack.RemoveAt(incrementalSearchLineStack.Count - 1);
							icon = lastEntry.Item1;
							selectedResult = lastEntry.Item2;
							searchView.selectResult(selectedResult, true);
						}
					}
					else
					{
						incrementalSearchPrefix += input;
						extensionPrefix = matchesExtension && !incrementalSearchPrefix.StartsWith(".") ? "." : "";
						int currentLine = selectedResult;
						// The icon shows whether the prefix matched; on no match the selection
						// stays where it was.
						icon = selectFromPrefix(extensionPrefix + incrementalSearchPrefix) ? "🔍" : "⚠\uFE0F";
						// Pushes the state from before this character. The icon pushed is the one
						// shown before, not the one just computed.
						incrementalSearchLineStack.Add(new Tuple<string, int>(incrementalSearchIcon, currentLine));
					}

					incrementalSearchIcon = icon;

					searchView.setHeaderMessage(matchesFolder ? "folder" : "file", icon + extensionPrefix + incrementalSearchPrefix);

					// Restarting keeps type-to-find active until two seconds pass with no input.
					incrementalSearchTimer.Stop();
					incrementalSearchTimer.Start();
				}
			}
		}

		private void resetIncrementalSearch()
		{
			incrementalSearchPrefix = "";
			incrementalSearchIcon = "";
			incrementalSearchLineStack.Clear();
			searchView.setHeaderMessage("folder", "");
			searchView.setHeaderMessage("file", "");
			incrementalSearchTimer.Stop();
		}

		private void incrementalSearchTimer_Tick(object? sender, EventArgs e)
		{
			resetIncrementalSearch();
		}

		// ISearchController

		public void onOpenFile(int itemIndex)
		{
			// Opening keeps the editor tab and moves focus to it; previewing does neither.
			openFile(itemIndex, keepTab: true, takeFocus: true);
		}

		public void onPreviewFile(int itemIndex)
		{
			openFile(itemIndex, keepTab: false, takeFocus: false);
		}

		/// <summary>
		/// Opens the hit in the IDE at its chosen subresult. SearchHelper.getOpenFileInfo resolves
		/// the path, line, character range and any tab-label or position-type override, and nothing
		/// is opened when it returns false.
		/// </summary>
		private void openFile(int itemIndex, bool keepTab, bool takeFocus)
		{
			selectedResult = itemIndex;

			int subresult = 0;
			// Hits with no recorded subresult open at position 0.
			resultSubresults.TryGetValue(itemIndex, out subresult);

			string pathname = "";
			int line = -1, startChar = -1, endChar = -1;
			string overrideTabLabel = "";
			int overridePositionType = -1;
			if (SearchHelper.getOpenFileInfo
					 (hits, itemIndex, subresult,
					 chunkCache, resultsCache,
					 ref pathname,
					 ref line, ref startChar, ref endChar,
					 ref overrideTabLabel, ref overridePositionType
					 )
			)
			{
				ideController.openFileInIde(pathname,
					line, startChar, endChar,
					overrideTabLabel, overridePositionType,
					keepTab, takeFocus);
			}
		}

		/// <summary>
		/// When the selected hit is in the moved file, that file is queued next for re-indexing in
		/// its own index.
		/// </summary>
		public void onHitMoved(string pathname)
		{
			if (hits != null && selectedResult >= 0 && selectedResult < hits.length() && hits.path(selectedResult) == pathname)
				hits.index(selectedResult).IndexEnqueue(CoreUtils.GetCanonicalPathName(pathname), JobQueue.EnqueueAt.NEXT);
		}

		private void addToHistory(string queryText)
		{
			addToHistory(ref history, ref numForwards, queryText);
		}

		/// <summary>
		/// Adds the query only if it differs from the entry at the current position, and resets the
		/// forward count to 0. Entries ahead of the position are kept, not dropped. Example: [a, b,
		/// c] at b (numForwards 1) plus "d" gives [a, b, c, d] with numForwards 0, while "b" again
		/// changes nothing.
		/// </summary>
		private void addToHistory(ref List<string> history, ref int numForwards, string queryText)
		{
			if (history.Count == 0 || queryText != history[history.Count - numForwards - 1])
			{
				history.Add(queryText);
				numForwards = 0;
			}
		}

		/// <summary>
		/// Query history of the selected tab; other tabs keep theirs in their contexts.
		/// </summary>
		protected List<string> history = new List<string>();

		public void onHistoryBack()
		{
			if (numForwards < history.Count - 1)
			{
				// Example: [a, b, c] with numForwards 0 shows history[3-0-2] = b and numForwards
				// becomes 1. The query is only placed in the box, not searched.
				currentQuery = history[history.Count - numForwards - 2];
				numForwards++;
				searchView.setQuery(currentQuery, currentQuery.Length, 0);
				updateUiState();
			}
		}

		public void onHistoryForward()
		{
			if (numForwards > 0)
			{
				// Example: [a, b, c] with numForwards 1 shows history[3-1] = c and numForwards
				// becomes 0.
				currentQuery = history[history.Count - numForwards];
				numForwards--;
				searchView.setQuery(currentQuery, currentQuery.Length, 0);
				updateUiState();
			}
		}

		/// <summary>
		/// Steps backwards through positions within hits. With nothing selected it goes to the last
		/// hit's last position; otherwise to the previous position in the same hit, or to the
		/// previous hit's last position. At the first position of the first hit it does nothing.
		/// </summary>
		public void onPreviousResult()
		{
			if (hits != null && hits.totalHitCount() > 0)
			{
				if (selectedResult == -1)
				{
					selectAndOpenResult(hits.length() - 1, -1, false);
					return;
				}

				int subresult = 0;
				this.resultSubresults.TryGetValue(selectedResult, out subresult);
				if (subresult > 0)
				{
					selectAndOpenResult(selectedResult, subresult - 1, false);
					return;
				}

				if (selectedResult > 0)
				{
					selectAndOpenResult(selectedResult - 1, -1, false);
				}
			}
		}

		/// <summary>
		/// Steps forward through positions within hits. With nothing selected it goes to the first
		/// position; otherwise to the next position in the same hit, or to the first position of
		/// the next hit. At the very end it does nothing.
		/// </summary>
		public void onNextResult()
		{
			if (hits != null && hits.totalHitCount() > 0)
			{
				if (selectedResult == -1)
				{
					selectAndOpenResult(0, 0, false);
					return;
				}

				int subresult = 0;
				resultSubresults.TryGetValue(selectedResult, out subresult);

				if (subresult < hits.positions(selectedResult).Count - 1)
				{
					selectAndOpenResult(selectedResult, subresult + 1, false);
					return;
				}
				if (selectedResult < hits.length() - 1)
				{
					selectAndOpenResult(selectedResult + 1, 0, false);
				}
			}
		}

		/// <summary>
		/// Moves back to the nearest row before the selection that starts a file. When the
		/// selection is partway through a file, that is the start of the same file. With nothing
		/// selected it goes to the start of the last file.
		/// </summary>
		public void onPreviousFile()
		{
			if (hits != null && hits.totalHitCount() > 0)
			{
				if (selectedResult == -1)
				{
					int item = hits.length() - 1;
					while (!hits.isFirstForFile(item))
						item--;
					selectAndOpenResult(item, 0, false);
					return;
				}

				if (selectedResult > 0)
				{
					int item = selectedResult - 1;
					while (!hits.isFirstForFile(item))
						item--;
					selectAndOpenResult(item, 0, false);
				}
			}
		}

		/// <summary>
		/// Moves to the next row after the selection that starts a file; if none follows, the
		/// selection stays put.
		/// </summary>
		public void onNextFile()
		{
			if (hits != null && hits.totalHitCount() > 0)
			{
				if (selectedResult == -1)
				{
					selectAndOpenResult(0, 0, false);
					return;
				}

				if (selectedResult < hits.length() - 1)
				{
					int item = selectedResult + 1;
					while (item < hits.length() && !hits.isFirstForFile(item))
						item++;
					if (item < hits.length())
					{
						selectAndOpenResult(item, 0, false);
					}
				}
			}
		}

		/// <summary>
		/// Selects a hit at a given position and opens it. A subresult of -1 means the hit's last
		/// position. The subresult is stored before openFile, which reads it, and the row is
		/// redrawn only when the subresult changed, because its position count and snippet depend
		/// on it.
		/// </summary>
		protected void selectAndOpenResult(int resultIndex, int subresult, bool keepTab)
		{
			if (subresult == -1)
				subresult = hits.positions(resultIndex).Count - 1;

			int oldSubresult = 0;
			resultSubresults.TryGetValue(resultIndex, out oldSubresult);

			selectedResult = resultIndex;
			resultSubresults[resultIndex] = subresult;

			openFile(resultIndex, keepTab, takeFocus: true);

			searchView.selectResult(resultIndex, false);

			if (subresult != oldSubresult)
			{
				resultSubresults[resultIndex] = subresult;
				resultsCache.Remove(resultIndex);
				this.onNeedResults(resultIndex, 1, true);
			}
		}

		// ISearchController
		// The main RPC methods, now callable from the search dialog window

		public Task<string> getSelectedItemPathnameAsync()
		{
			// The async RPC forms wrap the synchronous results in completed tasks.
			return Task.FromResult(this.getSelectedItemPathname());
		}

		public Task<ResultsSortOrder> getSortOrderAsync()
		{
			return Task.FromResult(this.getSortOrder());
		}

		public Task<List<string>> getIndexNamesAsync()
		{
			return Task.FromResult(this.getIndexNames());
		}

		/// <summary>
		/// Lists the name of every index in the composite, primary first; with no index the list is
		/// empty.
		/// </summary>
		public List<string> getIndexNames()
		{
			List<string> names = new List<string>();
			for (int indexNumber = 0; index != null && indexNumber < index.numIndexes(); indexNumber++)
				names.Add(index.indexName(indexNumber));
			return names;
		}

		/// <summary>
		/// Blanks the list first, then sends an empty result set and an empty summary, and finally
		/// drops hits.
		/// </summary>
		public void clearResults()
		{
			this.setListState(ResultsListState.BLANK, "");
			searchView.addResults(0, new string[] { }, false, "", 0);
			searchView.setShortHitsText(SearchHelper.buildShortHitsText(null));
			hits = null;
		}

		public void onCopyPathnameToClipboard()
		{
			if (!CrashDialog.emergencyStopWithWarning(OnWarning.OPERATION_NO))
			{
				try
				{
					if (hits != null && selectedResult >= 0)
						copyToClipboard(hits.path(selectedResult));
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}
		}

		public void onCopyFilenameToClipboard()
		{
			if (!CrashDialog.emergencyStopWithWarning(OnWarning.OPERATION_NO))
			{
				try
				{
					if (hits != null && selectedResult >= 0)
						copyToClipboard(Path.GetFileName(hits.path(selectedResult)));
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}
		}

		/// <summary>
		/// Exports just the selected row using the "&lt;hit&gt;" line format and copies the text.
		/// </summary>
		public void onCopyHitTextToClipboard()
		{
			if (!CrashDialog.emergencyStopWithWarning(OnWarning.OPERATION_NO))
			{
				try
				{
					if (hits != null && selectedResult >= 0)
					{
						StringWriter output = new StringWriter();
						doExportBatch(output, "<hit>", selectedResult, 1);
						copyToClipboard(output.ToString());
					}
				}

				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}
		}

		public void onCopyListOfPathnamesToClipboard()
		{
			copyListOfNamesToClipboard(true);
		}

		public void onCopyListOfFilenamesToClipboard()
		{
			copyListOfNamesToClipboard(false);
		}

		/// <summary>
		/// Each of these menu actions works on the selected row and does nothing when no row is
		/// selected.
		/// </summary>
		public void onOpenWindowsExplorer()
		{
			if (!CrashDialog.emergencyStopWithWarning(OnWarning.OPERATION_NO))
			{
				try
				{
					if (hits != null && selectedResult >= 0)
						Utils.revealFileInOS(hits.path(selectedResult));
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}
		}

		public void onOpenCommandPrompt()
		{
			if (!CrashDialog.emergencyStopWithWarning(OnWarning.OPERATION_NO))
			{
				try
				{
					if (hits != null && selectedResult >= 0)
						Utils.createTerminal(Path.GetDirectoryName(hits.path(selectedResult)));
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}
		}

		/// <summary>
		/// Returns null when there are no hits or the selection is out of range.
		/// </summary>
		public string? getSelectedItemPathname()
		{
			if (hits != null && selectedResult >= 0 && selectedResult < hits.length())
				return hits.path(selectedResult);
			return null;
		}

		/// <summary>
		/// Narrows the search to the selected hit's folder by appending a dir: filter and searching
		/// again. The path has the index's prefix mapping removed and a leading \\?\ stripped, and
		/// is quoted when it contains a space.
		/// </summary>
		public void onSearchOnlyInFolder(string documentPathname)
		{
			if (!CrashDialog.emergencyStopWithWarning(OnWarning.OPERATION_NO))
			{
				try
				{
					if (hits != null && selectedResult >= 0 && selectedResult < hits.length())
					{
						string dir = Path.GetDirectoryName(hits.index(selectedResult).removePrefixMapping(hits.path(selectedResult)));
						if (dir.StartsWith("\\\\?\\"))
							dir = dir.Substring(4);
						if (dir.Contains(" "))
							dir = "\"" + dir + "\"";
						string hint = "dir:" + dir;
						this.addHint(hint, hint.Length, 0);
						onSearch(false, documentPathname);
					}
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}
		}

		/// <summary>
		/// Same as the folder variant, with a file: filter on the selected hit's file name.
		/// </summary>
		public void onSearchOnlyInFilename(string documentPathname)
		{
			if (!CrashDialog.emergencyStopWithWarning(OnWarning.OPERATION_NO))
			{
				try
				{
					if (hits != null && selectedResult >= 0 && selectedResult < hits.length())
					{
						string file = Path.GetFileName(hits.path(selectedResult));
						if (file.Contains(" "))
							file = "\"" + file + "\"";
						string hint = "file:" + file;
						this.addHint(hint, hint.Length, 0);
						onSearch(false, documentPathname);
					}
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}
		}

		/// <summary>
		/// Adds an ext: filter for the selected hit's extension; a file without an extension
		/// changes nothing.
		/// </summary>
		public void onSearchOnlyInExtension(string documentPathname)
		{
			if (!CrashDialog.emergencyStopWithWarning(OnWarning.OPERATION_NO))
			{
				try
				{
					if (hits != null && selectedResult >= 0 && selectedResult < hits.length())
					{
						string ext = Path.GetExtension(hits.path(selectedResult));
						if (!string.IsNullOrEmpty(ext))
						{
							if (ext.Contains(" "))
								ext = "\"" + ext + "\"";
							string hint = "ext:" + ext;
							this.addHint(hint, hint.Length, 0);
							onSearch(false, documentPathname);
						}
					}
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}
		}

		/// <summary>
		/// Negated form of onSearchOnlyInFolder: appends -dir: so the folder is excluded.
		/// </summary>
		public void onExcludeFolderFromSearch(string documentPathname)
		{
			if (!CrashDialog.emergencyStopWithWarning(OnWarning.OPERATION_NO))
			{
				try
				{
					if (hits != null && selectedResult >= 0 && selectedResult < hits.length())
					{
						string dir = Path.GetDirectoryName(hits.index(selectedResult).removePrefixMapping(hits.path(selectedResult)));
						if (dir.StartsWith("\\\\?\\"))
							dir = dir.Substring(4);
						if (dir.Contains(" "))
							dir = "\"" + dir + "\"";
						string hint = "-dir:" + dir;
						this.addHint(hint, hint.Length, 0);
						onSearch(false, documentPathname);
					}
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}
		}

		public void onExcludeFilenameFromSearch(string documentPathname)
		{
			if (!CrashDialog.emergencyStopWithWarning(OnWarning.OPERATION_NO))
			{
				try
				{
					if (hits != null && selectedResult >= 0 && selectedResult < hits.length())
					{
						string file = Path.GetFileName(hits.path(selectedResult));
						if (file.Contains(" "))
							file = "\"" + file + "\"";
						string hint = "-file:" + file;
						this.addHint(hint, hint.Length, 0);
						onSearch(false, documentPathname);
					}
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}
		}

		public ResultsSortOrder getSortOrder()
		{
			return Settings.sortOrder;
		}

		/// <summary>
		/// Negated extension filter; files without an extension are skipped.
		/// </summary>
		public void onExcludeExtensionFromSearch(string documentPathname)
		{
			if (!CrashDialog.emergencyStopWithWarning(OnWarning.OPERATION_NO))
			{
				try
				{
					if (hits != null && selectedResult >= 0 && selectedResult < hits.length())
					{
						string ext = Path.GetExtension(hits.path(selectedResult));
						if (!string.IsNullOrEmpty(ext))
						{
							if (ext.Contains(" "))
								ext = "\"" + ext + "\"";
							string hint = "-ext:" + ext;
							this.addHint(hint, hint.Length, 0);
							onSearch(false, documentPathname);
						}
					}
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}
		}

		/// <summary>
		/// Excludes the immediate parent folder's name, not its full path. Example: C:\src\lib\a.cs
		/// excludes "lib".
		/// </summary>
		public void onExcludeGlobalFolder()
		{
			if (hits != null && selectedResult >= 0 && selectedResult < hits.length())
			{
				string dir = Path.GetFileName(Path.GetDirectoryName(hits.path(selectedResult)));
				if (!string.IsNullOrEmpty(dir))
					onExcludeGlobal(dir);
			}
		}

		public void onExcludeGlobalFilename()
		{
			if (hits != null && selectedResult >= 0 && selectedResult < hits.length())
			{
				string file = Path.GetFileName(hits.path(selectedResult));
				if (!string.IsNullOrEmpty(file))
					onExcludeGlobal(file);
			}
		}

		/// <summary>
		/// Extensions are added as a "*" wildcard, e.g. "*.cs".
		/// </summary>
		public void onExcludeGlobalExtension()
		{
			if (hits != null && selectedResult >= 0 && selectedResult < hits.length())
			{
				string ext = Path.GetExtension(hits.path(selectedResult));
				if (!string.IsNullOrEmpty(ext))
					onExcludeGlobal("*" + ext);
			}
		}

		public void onExcludeLocalFolder()
		{
			if (hits != null && selectedResult >= 0 && selectedResult < hits.length())
			{
				string dir = Path.GetFileName(Path.GetDirectoryName(hits.path(selectedResult)));
				if (!string.IsNullOrEmpty(dir))
					onExcludeLocal(dir);
			}
		}

		public void onExcludeLocalFilename()
		{
			if (hits != null && selectedResult >= 0 && selectedResult < hits.length())
			{
				string file = Path.GetFileName(hits.path(selectedResult));
				if (!string.IsNullOrEmpty(file))
					onExcludeLocal(file);
			}
		}

		public void onExcludeLocalExtension()
		{
			if (hits != null && selectedResult >= 0 && selectedResult < hits.length())
			{
				string ext = Path.GetExtension(hits.path(selectedResult));
				if (!string.IsNullOrEmpty(ext))
					onExcludeLocal("*" + ext);
			}
		}

		/// <summary>
		/// Adds the pattern to the global exclusion list, saves settings, and tells the index to
		/// re-evaluate its inclusions and exclusions. A duplicate only shows a message. Being async
		/// void, any exception is handled here by the crash dialog.
		/// </summary>
		public async void onExcludeGlobal(string exclusion)
		{
			if (!CrashDialog.emergencyStopWithWarning(OnWarning.OPERATION_NO))
			{
				try
				{
					Settings.PartialLoad();
					List<string> exclusions = new List<string>(Settings.exclusions);
					if (exclusions.Contains(exclusion))
					{
						await Utils.MessageBox_ShowAsync(exclusion + " is already in the global exclusions list.", Constants.ESS, MessageBoxButtons.OK, MessageBoxIcon.Information);
						return;
					}
					exclusions.Add(exclusion);
					Settings.exclusions = exclusions.ToArray();
					await Utils.SaveSettingsAsync();
					if (index != null)
						index.onNewClusions();

					await Utils.MessageBox_ShowAsync(exclusion + " has been added to the global exclusions list.", Constants.ESS, MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}
		}

		/// <summary>
		/// Adds the pattern to the primary index's own exclusion list. The index's properties are
		/// re-applied with its roots, inclusions, prefixes and ignore flags unchanged.
		/// </summary>
		public void onExcludeLocal(string exclusion)
		{
			if (!CrashDialog.emergencyStopWithWarning(OnWarning.OPERATION_NO))
			{
				try
				{
					if (index != null)
					{
						Index primaryIndex = index.primaryIndex();
						if (primaryIndex != null)
						{
							List<string> exclusions = new List<string>(primaryIndex._settings.exclusions);
							if (exclusions.Contains(exclusion))
							{
								Utils.MessageBox_Show(exclusion + " is already in the exclusions list for this index.", Constants.ESS, MessageBoxButtons.OK, MessageBoxIcon.Information);
							}
							else
							{
								exclusions.Add(exclusion);
								var prior = primaryIndex.getProperties();
								primaryIndex.onNewIndexProperties(new List<string>(primaryIndex._roots),
									primaryIndex._settings.inclusions,
									primaryIndex._settings.ignoreGlobalInclusions,
									exclusions.ToArray(),
									primaryIndex._settings.ignoreGlobalExclusions,
									prior.indexPrefix, prior.resultsPrefix
								);
								Utils.MessageBox_Show(exclusion + " has been added to the exclusions list for this index.", Constants.ESS, MessageBoxButtons.OK, MessageBoxIcon.Information);
							}
						}
					}
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}
		}

		/// <summary>
		/// Opens each distinct file once, comparing paths by CoreUtils.PathKey.
		/// </summary>
		public void onOpenAllFilesInVisualStudio()
		{
			if (!CrashDialog.emergencyStopWithWarning(OnWarning.OPERATION_NO))
			{
				try
				{
					if (hits != null)
					{
						Dictionary<string, bool> openedFiles = new Dictionary<string, bool>();
						for (int resultIndex = 0; resultIndex < hits.length(); resultIndex++)
						{
							string pathname = hits.path(resultIndex);
							string pathKey = CoreUtils.PathKey(pathname);
							if (!openedFiles.ContainsKey(pathKey))
							{
								openedFiles[pathKey] = true;
								ideController.openFileInIde(pathname, -1, 0, 0, "", 0, true, true);
							}
						}
					}
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}
		}

		/// <summary>
		/// Copies one line per distinct path, or per distinct file name, separated by CRLF. In
		/// file-name mode, files with the same name in different folders appear once. Nothing is
		/// copied when there are no hits.
		/// </summary>
		protected void copyListOfNamesToClipboard(bool includeDirectories)
		{
			if (!CrashDialog.emergencyStopWithWarning(OnWarning.OPERATION_NO))
			{
				try
				{
					if (hits != null)
					{
						StringBuilder sb = new StringBuilder();
						Dictionary<string, bool> written = new Dictionary<string, bool>();
						for (int resultIndex = 0; resultIndex < hits.length(); resultIndex++)
						{
							string pathname = hits.path(resultIndex);
							if (!includeDirectories)
								pathname = Path.GetFileName(pathname);
							if (!written.ContainsKey(pathname))
							{
								sb.Append(pathname);
								sb.Append("\r\n");
								written[pathname] = true;
							}
						}
						if (sb.Length > 0)
						{
							copyToClipboard(sb.ToString());
						}
					}
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}
		}

		protected void copyToClipboard(string s)
		{
			Utils.copyToClipboard(s);
		}

		/// <summary>
		/// An open solution with no index goes through solutionState.respectAutocreate, and the
		/// unindexed-solution prompt is shown only when that returns false.
		/// </summary>
		public async void onEnableSourceSearch()
		{
			if (!CrashDialog.emergencyStopWithWarning(OnWarning.OPERATION_NO))
			{
				try
				{
					if (string.IsNullOrEmpty(Program.currentSolutionPathname))
					{
						Utils.MessageBox_Show("You have to have a " + (Program.clientKind == "vs" ? "solution or a folder" : "folder") + " open before you can enable Source Search.",
							Constants.ESS, MessageBoxButtons.OK, MessageBoxIcon.Information
						);
					}
					else if (index != null)
					{
						Utils.MessageBox_Show("Source Search is already enabled for this __solution__.  You can use the other commands on the More menu to disable it or change the way it works.",
							Constants.ESS, MessageBoxButtons.OK, MessageBoxIcon.Information
						);
					}
					else if (!(await Program.solutionState.respectAutocreate()))
						Program.solutionState.unindexedSolutionPrompt("prompt");
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_Fatal(ex);
				}
			}
		}

		/// <summary>
		/// Removes this solution's index. It finds the index path from the live index, or from the
		/// settings entry unless that entry says "Don't index", asks for confirmation, and closes
		/// all indexes. An index that no other solution uses is deleted; a shared one is only
		/// detached. The solution is then marked not to be indexed.
		/// </summary>
		public async void onDisableSourceSearch()
		{
			try
			{
				if (string.IsNullOrEmpty(Program.currentSolutionPathname))
				{
					Utils.MessageBox_Show("There's no __solution__ open, so there's nothing to disable.",
						Constants.ESS, MessageBoxButtons.OK, MessageBoxIcon.Information
					);
				}
				else
				{
					Settings.PartialLoad();
					string primaryIndexPathname = null;
					string primaryIndexLucenePathname = null;
					if (index != null)
					{
						primaryIndexPathname = index.primaryIndexPathname();
						primaryIndexLucenePathname = index.primaryIndexLucenePathname();
					}
					if (primaryIndexPathname == null && Settings.solutions.TryGetValue(Program.currentSolutionPathname, out SolutionIndex unindexedInfo))
					{
						if (unindexedInfo.indexPathname != "Don't index")
						{
							primaryIndexPathname = unindexedInfo.indexPathname;
							primaryIndexLucenePathname = Path.Combine(unindexedInfo.indexPathname, "_index");
						}
					}
					if (primaryIndexPathname == null)
					{
						Utils.MessageBox_Show("This __solution__ has no index.  You can use the \"Enable Source Search for this __solution__\" command to create one.",
							Constants.ESS, MessageBoxButtons.OK, MessageBoxIcon.Information
						);
					}
					else
					{
						// The index counts as shared when this solution's own settings entry
						// points elsewhere, or when any other solution's entry points to the same
						// path.
						bool isIndexShared = Settings.solutions.TryGetValue(Program.currentSolutionPathname, out SolutionIndex solutionEntry) && solutionEntry.indexPathname != primaryIndexPathname;
						if (!isIndexShared)
						{
							foreach (string solutionPathname in Settings.solutions.Keys)
							{
								if (solutionPathname != Program.currentSolutionPathname && Settings.solutions[solutionPathname].indexPathname == primaryIndexPathname)
								{
									isIndexShared = true;
									break;
								}
							}
						}
						if ((await Utils.MessageBox_ShowAsync(
									(isIndexShared ? "This will detach this __solution__ from its index" : "This will delete this __solution__'s index")
									 + ", so you won't be able to search it using PelneLin.  You can always change your mind via the \"Enable Source Search for this __solution__\" command.",
									 Constants.ESS, MessageBoxButtons.OKCancel, MessageBoxIcon.Information
								)) != DialogResult.OK
						)
							return;

						_log.Info("\"Disable Source Search for this solution\"...");

						string indexPathname = primaryIndexPathname;
						string lucenePathname = primaryIndexLucenePathname;

						// Stop searching/indexing so we can delete.
						Program.searchController.closeAllIndexes();

						// A garbage collection is forced after closing and before deleting the
						// directories.
						GC.Collect();

						if (!isIndexShared)
                        {
							_log.Info("  Deleting index...");

							// Deletes the index subdirectory and then the index directory; any
							// failure offers Retry or Cancel, and Cancel leaves the files in
							// place.
							bool retryDelete = true;
							while (retryDelete)
							{
								try
								{
									System.IO.Directory.Delete(lucenePathname, recursive: true);
									System.IO.Directory.Delete(indexPathname, recursive: true);
									retryDelete = false;
								}
								catch (Exception ex)
								{
									retryDelete = (await Utils.MessageBox_ShowAsync("Error deleting '" + indexPathname + "': " + ex.Message, Constants.ESS, MessageBoxButtons.RetryCancel, MessageBoxIcon.Information))
													== DialogResult.Retry;
								}
							}
						}
						else
                        {
							_log.Info("\"  Not deleting shared index.");

                        }

                        // Reload settings... ANOTHER client might have changed them in the meantime!
						Settings.PartialLoad();
						// The "Don't index" entry is also what the lookup above treats as having
						// no index, and the solution's secondary indexes are dropped from
						// settings.
						Settings.solutions[Program.currentSolutionPathname] = new SolutionIndex("Don't index", isReadOnly: false, indexPrefix: "", resultsPrefix: "");
						Settings.secondaryIndexes.Remove(Program.currentSolutionPathname);
						await Utils.SaveSettingsAsync();
						_log.Info("Done.");
					}
				}
			}
			catch (Exception ex)
			{
				CrashDialog.ShowCrashDialog_Fatal(ex);
			}
		}

		/// <summary>
		/// In the open-index dialog, OK opens the chosen directory and Retry means Create: a
		/// properties dialog collects a location and name, and the new directory is opened as a
		/// secondary index.
		/// </summary>
		public async void onOpenSecondaryIndex()
		{
			if (!CrashDialog.emergencyStopWithWarning(OnWarning.OPERATION_NO))
			{
				try
				{
					if (!checkPrimaryIndex())
						return;

					OpenIndex openIndexDialog = new OpenIndex(index, showCreateButton: true);
					Utils.ShowModalDialog(openIndexDialog,
						async dialogResult =>
						{
							if (dialogResult == DialogResult.OK)
							{
								bool makeReadOnly = openIndexDialog.isReadOnly();
								string? selectedIndex = openIndexDialog.selectedIndexDirectory();
								if (selectedIndex != null)
									await openSecondaryIndexAsync(selectedIndex, makeReadOnly);
							}
							else if (dialogResult == DialogResult.Retry) // Create
							{
								IndexProperties createIndexDialog = new IndexProperties(null);
								Utils.ShowModalDialog_OnOK(createIndexDialog, async () =>
									{
										string newIndexDirectory = Path.Combine(createIndexDialog.locationTextBox.Text, createIndexDialog.nameTextBox.Text);

										await openSecondaryIndexAsync(newIndexDirectory, isReadOnly: false);
									}
								);
							}
						}
					);
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}
		}

		/// <summary>
		/// Opens a directory as an extra, non-primary index with a background writer. It refreshes
		/// the per-index statuses and records the index in settings under the current solution. An
		/// ESSIndexException leaves settings unchanged.
		/// </summary>
		protected async Task openSecondaryIndexAsync(string indexDirectory, bool isReadOnly)
		{
			try
			{
				// This solution is NOT already indexed, so always create a separate secondary index

				Index newIndex = new Index();
				await newIndex.InitAsync(this, new SolutionIndex(indexDirectory, isReadOnly, indexPrefix: "", resultsPrefix: ""), WriterMode.BACKGROUNDED);
				index.addIndex(newIndex, false);
				this.indexChanged();

				if (Program.currentSolutionPathname != "")
				{
					Settings.PartialLoad();
					List<SecondaryIndexEntry> entries;
					if (!Settings.secondaryIndexes.TryGetValue(Program.currentSolutionPathname, out entries))
					{
						entries = new List<SecondaryIndexEntry>();
						Settings.secondaryIndexes[Program.currentSolutionPathname] = entries;
					}

					entries.Add(new SecondaryIndexEntry(Program.currentSolutionPathname, indexDirectory, isReadOnly, indexPrefix: "", resultsPrefix: ""));
					await Utils.SaveSettingsAsync();
				}
			}
			catch (ESSIndexException)
			{
				// Give up trying to open the solution for now.
			}
		}

		/// <summary>
		/// Shows an error and returns false when no index is attached; the index menu commands call
		/// it first.
		/// </summary>
		private bool checkPrimaryIndex()
		{
			if (index == null)
			{
				Utils.MessageBox_Show("There is no index loaded.  You can use the \"Enable Source Search for this __solution__\" command to create one.",
					Constants.ESS, MessageBoxButtons.OK, MessageBoxIcon.Error
				);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Maps a menu request to its handler and says whether only secondary indexes (number 1 and
		/// up) qualify. An unknown name throws, which the caller reports through the non-fatal
		/// crash dialog.
		/// </summary>
		private (Action<int>, bool) indexMenuCommand(string requestName)
		{
			switch (requestName)
			{
				case "onCloseSecondaryIndex":
					return (onCloseSecondaryIndex, true);
				case "onIndexProperties":
					return (onIndexProperties, false);
				case "onIndexRefreshAllFiles":
					return (onIndexRefreshAllFiles, false);
				case "onIndexRefreshChangedFiles":
					return (onIndexRefreshChangedFiles, false);
				default:
					throw new ArgumentException("Unknown requestName '" + requestName + "'.", nameof(requestName));
			}
		}

		public void onIndexMenuRequest(string requestName)
		{
			if (!CrashDialog.emergencyStopWithWarning(OnWarning.OPERATION_NO))
			{
				try
				{
					if (!checkPrimaryIndex())
						return;

					(var commandHandler, bool secondaryOnly) = indexMenuCommand(requestName);

					// With one index there is nothing to choose: secondary-only commands report
					// that there are none, and the others run on index 0.
					if (index.numIndexes() <= 1)
					{
						if (secondaryOnly)
							Utils.MessageBox_Show("You have no secondary indexes.");
						else
							commandHandler(0);
					}
					else
					{
						List<Tuple<int, string, string>> indexesAndInfo = new List<Tuple<int, string, string>>();
						// Secondary-only commands start the list at 1, so the primary index is
						// never offered. Each entry gives the number, name and parent folder, and
						// the view's menu is given the request name.
						for (int indexNumber = secondaryOnly ? 1 : 0; indexNumber < index.numIndexes(); indexNumber++)
						{
							string parentFolder = Path.GetDirectoryName(index.indexPathname(indexNumber));
							string indexInfo = "(in " + parentFolder + ")";
							indexesAndInfo.Add(Tuple.Create(indexNumber, index.indexName(indexNumber), indexInfo));
						}
						searchView.showSecondaryIndexMenu(indexesAndInfo, requestName);
					}
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}
		}

		/// <summary>
		/// Cancels and awaits any running search before clearing the results, because the results
		/// may refer to the index being closed. It then closes the index, removes it from the
		/// solution's saved secondary indexes, and refreshes the statuses.
		/// </summary>
		public async void onCloseSecondaryIndex(int indexNumber)
		{
			if (!CrashDialog.emergencyStopWithWarning(OnWarning.OPERATION_NO))
			{
				try
				{
					string indexName = index.indexName(indexNumber);
					string indexPathname = index.indexPathname(indexNumber);
					_log.Info("\"Close an index\" for index " + indexName);

					if (isSearchRunning)
					{
						index.cancelSearch(toTab: 0);
						cancelSearchTokenSource.Cancel();
						while (isSearchRunning)
							Thread.Sleep(100);
					}

					clearResults();

					index.closeIndex(indexNumber);

					Settings.PartialLoad();
					SearchHelper.removeSecondaryIndexes(Program.currentSolutionPathname, indexPathname);
					await Utils.SaveSettingsAsync();
					this.indexChanged();

					_log.Info("Done.");
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}
		}

		/// <summary>
		/// Edits one index's properties. On OK it saves read-only state and prefixes to the
		/// settings entry: the solution entry for index 0, or the secondary entry otherwise. It
		/// reopens the index if read-only changed, clears results when the two prefixes differ, and
		/// applies the roots, inclusions and exclusions.
		/// </summary>
		public async void onIndexProperties(int indexNumber)
		{
			if (!CrashDialog.emergencyStop)
			{
				try
				{
					Index? singleIndex = index.getIndex(indexNumber);
					IndexPropertiesFull dlg = new IndexPropertiesFull(singleIndex, Program.currentSolutionPathname);
					Utils.ShowModalDialog_OnOK(dlg, async () =>
						{
							string indexPathname = singleIndex.primaryIndexPathname();

							bool newIsReadOnly = dlg.readOnlyRadioButton.Checked;
							string newIndexPrefix = dlg.indexPrefixTextBox.Text;
							string newResultsPrefix = dlg.resultsPrefixTextBox.Text;

							Settings.PartialLoad();
							SolutionIndex? indexEntry = null;
							// Index 0 is the primary index, whose settings entry is the solution's
							// own; a secondary index with no entry skips the save.
							if (indexNumber == 0)
								indexEntry = Settings.solutions[Program.currentSolutionPathname];
							else
								indexEntry = Settings.findSecondaryIndexEntry(Program.currentSolutionPathname, indexPathname)?.properties;
							if (indexEntry != null)
							{
								indexEntry.isReadOnly = newIsReadOnly;
								indexEntry.indexPrefix = newIndexPrefix;
								indexEntry.resultsPrefix = newResultsPrefix;
								await Utils.SaveSettingsAsync();
							}

							// Re-open the index if its read-only state has changed.
							if (newIsReadOnly != singleIndex.isReadOnly())
							{
								// The results may refer to the index about to be closed, so they
								// are cleared first.
								this.clearResults();

								index.closeIndex(indexNumber);

								try
								{
									SolutionIndex options = new SolutionIndex(indexPathname, newIsReadOnly, newIndexPrefix, newResultsPrefix);
									Index newIndex = new Index();
									await newIndex.InitAsync(this, options, WriterMode.BACKGROUNDED);
									// The reopened index keeps its role: primary when it was index
									// 0.
									index.addIndex(newIndex, indexNumber == 0);
									singleIndex = newIndex;
								}
								catch (ESSIndexException)
								{
									// A failed reopen resets the status display and stops before
									// new roots are applied, since no index is left to apply them
									// to.
									searchView.setIndexStatus("Ready", "");
									statuses.Clear();
									return;
								}
							}

							if (newIndexPrefix != newResultsPrefix)
								this.clearResults();

							// Roots come one per CRLF-separated line, with blank lines dropped.
							string[] newRoots = dlg.rootsEdit.Text.Split(new string[] { "\r\n" },
																		 StringSplitOptions.RemoveEmptyEntries
							);
							singleIndex.onNewIndexProperties(new List<string>(newRoots),
								dlg.inclusionsEdit.Lines, dlg.ignoreGlobalInclusionsCheckbox.Checked,
								dlg.exclusionsEdit.Lines, dlg.ignoreGlobalExclusionsCheckbox.Checked,
								newIndexPrefix, newResultsPrefix
							);
						}
					);
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}
		}

		public void onIndexRefreshAllFiles(int indexNumber)
		{
			if (!CrashDialog.emergencyStopWithWarning(OnWarning.OPERATION_NO))
			{
				try
				{
					refreshIndex(indexNumber, true);
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}
		}

		public void onIndexRefreshChangedFiles(int indexNumber)
		{
			if (!CrashDialog.emergencyStopWithWarning(OnWarning.OPERATION_NO))
			{
				try
				{
					refreshIndex(indexNumber, false);
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}
		}

		/// <summary>
		/// Read-only indexes only get a message; writable ones refresh, either every file or only
		/// changed ones according to evenUnchanged.
		/// </summary>
		protected void refreshIndex(int indexNumber, bool evenUnchanged)
		{
			Index singleIndex = index.getIndex(indexNumber);
			if (singleIndex.isReadOnly())
			{
				// Part of dealing with network lost etc - give immediate feedback that a read-only index can't refresh itself.
				Utils.MessageBox_Show("This index is open read-only.  To refresh it, please use a Visual Studio instance that has it open for writing.", Constants.ESS, MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			else
				singleIndex.ForceRefresh(evenUnchanged);
		}

		/// <summary>
		/// Refuses when there are no results. Otherwise the "vs" client shows the export dialog
		/// (starting a clipboard copy at once when asked), and the other clients either copy
		/// directly in the saved format or ask the view for an export prompt.
		/// </summary>
		public void OnExportResults(bool directToClipboard)
		{
			if (!CrashDialog.emergencyStopWithWarning(OnWarning.OPERATION_NO))
			{
				try
				{
					if (listState != ResultsListState.RESULTS || hits.length() == 0)
					{
						Utils.MessageBox_Show(directToClipboard ? "There are no results to copy." : "There are no results to export.",
							Constants.ESS, MessageBoxButtons.OK, MessageBoxIcon.Information
						);
					}
					else if (Program.clientKind == "vs")
					{
						ExportResults dialog = new ExportResults(this, hits.length(), Settings.exportFormat, Settings.DEFAULT_EXPORT_FORMAT);
						Utils.ShowModalDialog(dialog, result =>
							{
								// After the dialog closes, a completed export with no file path
								// goes to the clipboard, and the format is saved whenever an
								// export started.
								if (dialog.exportStarted)
								{
									if (dialog.exportCompleted && dialog.pathname == null)
										copyToClipboard(dialog.clipboardText);
									Settings.PartialLoad();
									Settings.exportFormat = dialog.lineFormat;
									Utils.SaveSettingsAsync();
								}
								return Task.CompletedTask;
							}
						);

						if (directToClipboard)
							dialog.StartCopy();
					}
					else
					{
						if (directToClipboard)
							exportResults(Settings.exportFormat, null);
						else
							searchView.showExportPrompt(Settings.exportFormat, Settings.DEFAULT_EXPORT_FORMAT, hits.length());
					}
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}
		}

		public void onExportResultsTo(string lineFormat, string pathname)
		{
			if (!CrashDialog.emergencyStopWithWarning(OnWarning.OPERATION_NO))
			{
				try
				{
					if (listState != ResultsListState.RESULTS || hits.length() == 0)
						Utils.MessageBox_Show("There are no results to export.", Constants.ESS, MessageBoxButtons.OK, MessageBoxIcon.Information);
					else
						exportResults(lineFormat, pathname);
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_NonFatal(ex);
				}
			}
		}

		/// <summary>
		/// Writes every hit in the given line format in batches of 200 with progress, either to a
		/// new file or, when pathname is null, to a string that is then copied. Example: 450 hits
		/// are written at starts 0, 200 and 400, reporting 200, 400 and 450 of 450. The format is
		/// saved as the new default.
		/// </summary>
		protected void exportResults(string lineFormat, string? pathname)
		{
			const int batchSize = 200;
			int count = hits.length();
			TextWriter? outputFile = null;
			if (pathname == null)
				outputFile = new StringWriter();
			try
			{
				if (outputFile == null)
				{
					try
					{
						// A file that cannot be created only produces a message; outputFile stays
						// null, so the finally block has nothing to close.
						outputFile = File.CreateText(pathname);
					}
					catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
					{
						Utils.MessageBox_Show("Couldn't save the results to " + pathname + "\r\n\r\n" + ex.Message, Constants.ESS, MessageBoxButtons.OK, MessageBoxIcon.Error);
						return;
					}
				}

				using (OperationProgress progress = new OperationProgress("Exporting results..."))
				{
					for (int start = 0; start < count; start += batchSize)
					{
						doExportBatch(outputFile, lineFormat, start, batchSize);
						int exported = Math.Min(count, start + batchSize);
						progress.Report((double)exported / count, exported + " of " + count + " results");
					}
				}
			}
			finally
			{
				if (outputFile != null)
					outputFile.Close();
			}
			if (pathname == null)
				copyToClipboard(outputFile.ToString());

			Settings.PartialLoad();
			Settings.exportFormat = lineFormat;
			Utils.SaveSettingsAsync();
		}

		/// <summary>
		/// Formats rows start to start+count-1 using the current verbosity, sharing the chunk and
		/// results caches with the list display.
		/// </summary>
		public void doExportBatch(TextWriter outputFile, string lineFormat, int start, int count)
		{
			Searcher.doExportBatch(hits, outputFile, lineFormat, false, Settings.verbosity, start, count, chunkCache, resultsCache);
		}

		/// <summary>
		/// The exclusion and inclusion text is captured before the dialog opens, so the index
		/// re-evaluates them only when either actually changed. The editor font is refreshed on
		/// every OK.
		/// </summary>
		public void onSettings()
		{
			if (!CrashDialog.emergencyStopWithWarning(OnWarning.OPERATION_MAYBE))
			{
				try
				{
					SettingsForm dialog = new SettingsForm(allIndexesAreReadOnly());
					string previousExclusionsText = dialog.exclusionsEdit.Text;
					string previousInclusionsText = dialog.inclusionsEdit.Text;
					Utils.ShowModalDialog_OnOK(dialog, async () =>
						{
							if (index != null)
							{
								if (dialog.exclusionsEdit.Text != previousExclusionsText || dialog.inclusionsEdit.Text != previousInclusionsText)
									index.onNewClusions();
							}

							updateEditorFont();
                        }
					);
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_Fatal(ex);
				}
			}
		}

		private bool allIndexesAreReadOnly()
		{
			return index != null && index.allIndexesAreReadOnly();
		}

        public void onManageIndexes()
		{
			try
			{
				Settings.PartialLoad();
				showManageIndexesDialog(null);
			}
			catch (Exception ex)
			{
				CrashDialog.ShowCrashDialog_NonFatal(ex);
			}
		}

		/// <summary>
		/// Shows the index manager. Retry opens a create dialog and then shows the manager again
		/// with the new index path preselected, or null if creation was cancelled. Any other result
		/// refreshes the statuses unless an emergency stop is in force.
		/// </summary>
		private void showManageIndexesDialog(string? indexPathnameToSelect)
        {
			Utils.ShowModalDialog(new ManageIndex(this, this, index, indexPathnameToSelect),
				async dialogResult =>
				{
					if (dialogResult == DialogResult.Retry)
					{
						IndexProperties dialog = new IndexProperties(null);
						Utils.ShowModalDialog(dialog,
							async createResult =>
							{
								string? newIndexPathname = null;
								if (createResult == DialogResult.OK)
									newIndexPathname = Path.Combine(dialog.locationTextBox.Text, dialog.nameTextBox.Text);
								showManageIndexesDialog(newIndexPathname);
							}
						);
					}
					else if (!CrashDialog.emergencyStop)
					{
						this.indexChanged();
					}
				}
			);
		}

		/// <summary>
		/// Each of these opens a fixed web page through Utils.openExternal.
		/// </summary>
		public void onQuickStartGuide()
		{
			Utils.openExternal("https://vendor.example/source-search/manual.html");
		}

		public void onWebsite()
		{
			Utils.openExternal("http://vendor.example/source-search");
		}

		public void onReportABug()
		{
			Utils.openExternal("http://vendor.example/source-search/contact.html");
		}

		/// <summary>
		/// The licence label is refreshed after the dialog closes, whatever the dialog result.
		/// </summary>
		public void onLicenseKey()
		{
			if (!CrashDialog.emergencyStopWithWarning(OnWarning.OPERATION_MAYBE))
			{
				try
				{
					Utils.ShowModalDialog(new LicenseForm(),
						async dialogResult =>
						{
							searchView.setLicensedTo(Settings.license_label, !Settings.isLicensed);
						}
					);
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_Fatal(ex);
				}
			}
		}

		public void onAbout()
		{
			if (!CrashDialog.emergencyStopWithWarning(OnWarning.OPERATION_MAYBE))
			{
				try
				{
					Utils.ShowModalDialog(new AboutBox());
				}
				catch (Exception ex)
				{
					CrashDialog.ShowCrashDialog_Fatal(ex);
				}
			}
		}
	}
}
