/*
 * Reacts to client and solution events by deciding which index, if any, backs the current
 * solution, and by installing it on the search controller. When a solution opens, the code picks
 * one of three paths: open the index recorded in Settings, autocreate an index from a
 * PelneLin.autocreate file, or prompt the user to create, pick or decline an index. The code
 * shares state through Program.currentSolutionPathname, Program.index and Settings. Each change to
 * Settings is preceded by Settings.PartialLoad and followed by Utils.SaveSettingsAsync. While the
 * intro page is open, solution-open events are held back and replayed once it closes.
 */
using System.Windows.Forms;
using log4net;
using ESSInterfaces;

namespace PelneLin;

/// <summary>
/// ISolutionEvents implementation.
/// </summary>
class SolutionState : ISolutionEvents
{
    /// <summary>
    /// Records the client kind before anything else, because later prompts branch on it. Only a
    /// "vs" client can trigger the intro page. The result is always 1.
    /// </summary>
    public Task<int> onClientConnectedAsync(string clientKind)
    {
        Program._log.Info("Client kind: " + clientKind);
        Program.clientKind = clientKind;

        if (clientKind == "vs")
        {
            Settings.PartialLoad();

            if (!Settings.seenIntroPage && !CrashDialog.emergencyStop)
            {
                // The flag is set here, before the page task starts. That way a solution-open
                // event that arrives before the page appears is still deferred.
                introPageOpen = true;
                // The task is discarded. ShowIntroPageAsync catches its own exceptions, so none go
                // unobserved.
                _ = ShowIntroPageAsync();
            }
        }

        return Task.FromResult(1);
    }

    /// <summary>
    /// True from the moment the intro page is scheduled until it closes or fails to show.
    /// onSolutionOpenedAsync defers its work while this is set.
    /// </summary>
    private bool introPageOpen = false;

    private async Task ShowIntroPageAsync()
    {
        try
        {
            // Yields so that the rest of the method runs after onClientConnectedAsync has already
            // returned its result to the caller.
            await Task.Yield();
            Program._log.Info("Showing intro page.");
            // The seen flag is saved before the dialog is shown, so the page is not offered again
            // even if the dialog is never closed.
            Settings.seenIntroPage = true;
            await Utils.SaveSettingsAsync();
            // When the page closes, the flag is cleared and the one deferred open, if any, is
            // replayed. The field is cleared before the await, so a replay cannot pick the same
            // path up twice.
            Utils.ShowModalDialog(new IntroPage(), async _ =>
            {
                introPageOpen = false;
                string? deferred = solutionOpenedDuringIntroPage;
                solutionOpenedDuringIntroPage = null;
                if (deferred != null) await onSolutionOpenedAsync(deferred);
            });
        }
        catch (Exception e)
        {
            // Clearing the flag on failure stops later solution opens from being deferred forever.
            introPageOpen = false;
            CrashDialog.ShowCrashDialog_NonFatal(e);
        }
    }

    /// <summary>
    /// Holds the path from the most recent open that arrived during the intro page. A later open
    /// overwrites an earlier one, so only one replay happens.
    /// </summary>
    private string? solutionOpenedDuringIntroPage = null;

    public Task onSolutionClosedAsync()
    {
        if (!CrashDialog.emergencyStop)
        {
            try
            {
                Program._log.Info("onSolutionClosedAsync()");
                Program.searchController.closeAllIndexes();
                // The empty string marks "no solution", so reopening the same solution afterwards
                // no longer matches and will reopen its indexes.
                Program.currentSolutionPathname = "";
                GC.Collect();
            }
            catch (Exception e)
            {
                CrashDialog.ShowCrashDialog_Fatal(e);
            }
        }

        return Task.CompletedTask;
    }

    public async Task onSolutionOpenedAsync(string? newSolutionPathname)
    {
        if (!CrashDialog.emergencyStop)
        {
            try
            {
                Program._log.Info("do_solutionOpened()");
                // An empty path means no solution, so there is nothing to open.
                if (newSolutionPathname == "") return;

                if (introPageOpen)
                {
                    solutionOpenedDuringIntroPage = newSolutionPathname;
                    return;
                }
                newSolutionPathname = CoreUtils.GetCanonicalPathName(newSolutionPathname);
                // Opening the solution that is already current does nothing, so its indexes are
                // not closed and reopened.
                if (newSolutionPathname != Program.currentSolutionPathname)
                {
                    Program.searchController.closeAllIndexes();

                    Program.currentSolutionPathname = CoreUtils.GetCanonicalPathName(newSolutionPathname);

                    Settings.PartialLoad();

                    // There are three cases: a recorded index path, the "Don't index" marker, or
                    // no entry at all, which is treated as unindexed.
                    if (Settings.solutions.TryGetValue(Program.currentSolutionPathname, out SolutionIndex? solutionEntry))
                    {
                        // Solution already has a corresponding index.

                        if (solutionEntry.indexPathname != "Don't index")
                        {
                            DialogResult tryMessageBox = DialogResult.Retry;
                            // Keeps prompting while the directory is missing and the user picks
                            // Retry. The loop ends either because the directory now exists or
                            // because the user did not pick Retry.
                            while (!CoreUtils.DirectoryExists(solutionEntry.indexPathname) && tryMessageBox == DialogResult.Retry)
                            {
                                Program._log.Info("Solution " + Program.currentSolutionPathname + " has non-existent index "
                                    + solutionEntry.indexPathname + "in the settings; not prompting for retry.");
                                tryMessageBox = await Utils.MessageBox_ShowAsync(
                                    "The index " + solutionEntry.indexPathname + " doesn't exist or is inaccessible.",
                                    Constants.ESS, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
                            }

                            // The directory is checked again because the loop above ends the same
                            // way whether it found the folder or the user gave up.
                            if (CoreUtils.DirectoryExists(solutionEntry.indexPathname))
                            {
                                Program._log.Info("Found solution " + Program.currentSolutionPathname + " in the settings - opening index " + solutionEntry.indexPathname + "...");
                                await openIndex(Program.currentSolutionPathname, solutionEntry);
                                Program._log.Info("Done.");
                            }
                            else
                            {
                                Program._log.Info("Solution " + Program.currentSolutionPathname + " has non-existent index "
                                    + solutionEntry.indexPathname + "in the settings.");
                                // A recorded index that is still missing is handled like a
                                // solution with no index, so autocreate or the prompt can replace
                                // it.
                                await onUnindexedSolutionAsync();
                            }
                        }
                        else
                        {
                            Program._log.Info("Found solution " + Program.currentSolutionPathname + " marked 'Don't index'.");
                        }
                    }
                    else
                    {
                        // Solution is not listed in settings - so it doesn't have
                        // an index, and has never had an index, and we don't know what to do with it.
                        await onUnindexedSolutionAsync();
                    }
                }
            }
            catch (Exception e)
            {
                CrashDialog.ShowCrashDialog_Fatal(e);
            }
        }
    }

    /// <summary>
    /// Autocreate is tried first. The prompt appears only if autocreate did not open an index.
    /// PromptTray maps to the "prompt" style, Notification to "toast", and any other startup
    /// setting does nothing.
    /// </summary>
    private async Task onUnindexedSolutionAsync()
    {
        if (!CrashDialog.emergencyStop)
        {
            try
            {
                Settings.PartialLoad();

                if (!await respectAutocreate())
                {
                    if (Settings.onStartup == OnStartup.PromptTray || Settings.onStartup == OnStartup.Notification)
                    {
                        string style = Settings.onStartup == OnStartup.Notification ? "toast" : "prompt";
                        unindexedSolutionPrompt(style);
                    }
                    else
                    {
                        Program._log.Info("   Doing nothing.");
                    }
                }
            }
            catch (Exception e)
            {
                CrashDialog.ShowCrashDialog_Fatal(e);
            }
        }

    }

    public void unindexedSolutionPrompt(string style)
    {
        Program._log.Info("  Prompting (" + style + ") for Create/Existing/Don't...");

        // Only a "vs" client asking for the "prompt" style gets the local startup form. A "toast",
        // or any other client kind, asks the IDE to show the prompt, passing the solution's file
        // name.
        if (Program.clientKind == "vs" && style == "prompt")
        {
            ShowStartupForm();
        }
        else
        {
            Utils.host.Ide.unindexedSolutionPrompt(Path.GetFileName(Program.currentSolutionPathname), style);
        }
    }

    private void ShowStartupForm()
    {
        var startupDialog = new StartupForm();
        // The callback compares the clicked button with each of the three choices. Closing the
        // form any other way leaves resultButton unmatched, so nothing happens.
        Utils.ShowModalDialog(startupDialog,  async (_) =>
        {
            if (startupDialog.resultButton == startupDialog.createButton)
            {
                await onUnindexedSolutionCreateAsync();
            }
            else if (startupDialog.resultButton == startupDialog.useExistingButton)
            {
                await onUnindexedSolutionUseExistingAsync();
            }
            else if (startupDialog.resultButton == startupDialog.dontIndexButton)
            {
                await onUnindexedSoltionDontIndexAsync();
            }
        });
    }

    private void AskAgainIfVisualStudio()
    {
        // After a cancelled create or open, only a "vs" client is asked again. Other clients get
        // no repeat prompt.
        if (Program.clientKind == "vs") unindexedSolutionPrompt("prompt");
    }

    public async Task onUnindexedSolutionCreateAsync()
    {
        Program._log.Info("  Got 'Create'.");
        await CreateNewIndex();
    }

    public async Task onUnindexedSolutionUseExistingAsync()
    {
        Program._log.Info("  Got 'Use existing'.");
        // The dialog is non-modal in code flow: everything after OK happens in the callback, so
        // this method finishes before the user has chosen.
        OpenIndex openIndexDialog = new OpenIndex(null, false);
        Utils.ShowModalDialog(openIndexDialog, async dialogResult =>
        {
            if (dialogResult == DialogResult.OK)
            {
                string? indexPathname = openIndexDialog.selectedIndexDirectory();
                if (indexPathname != null)
                {
                    Program._log.Info("  Got 'Use existing' for " + indexPathname + " - opening...");

                    Settings.PartialLoad();
                    // The chosen index becomes the primary index, read-only if the user ticked
                    // that option in the dialog. Any secondary indexes are dropped, because they
                    // belonged to the previous primary.
                    SolutionIndex properties = new SolutionIndex(indexPathname, openIndexDialog.isReadOnly(), "", "");
                    Settings.solutions[Program.currentSolutionPathname] = properties;
                    Settings.secondaryIndexes.Remove(Program.currentSolutionPathname);
                    await Utils.SaveSettingsAsync();

                    await openIndex(Program.currentSolutionPathname, properties);

                    Program._log.Info("  Done.");
                }
            }
            else
            {
                // Any dialog result other than OK prompts again. OK with no directory selected
                // does nothing.
                AskAgainIfVisualStudio();
            }
        });
    }

    public async Task onUnindexedSoltionDontIndexAsync()
    {
        Program._log.Info("  Got 'Don't index'; recording that in the settings.");
        Settings.PartialLoad();
        // Records the "Don't index" marker, so future opens of this solution take the branch that
        // only logs.
        Settings.solutions[Program.currentSolutionPathname] =
            new SolutionIndex("Don't index", false, "", "");
        Settings.secondaryIndexes.Remove(Program.currentSolutionPathname);
        await Utils.SaveSettingsAsync();
    }

    private async Task CreateNewIndex()
    {
        IndexProperties indexProperties = new IndexProperties(Program.currentSolutionPathname);

        Utils.ShowModalDialog(indexProperties, async dialogResult =>
        {
            if (dialogResult == DialogResult.OK)
            {
                // The index path is the chosen folder plus the chosen name. For example, location
                // C:\Indexes and name app give C:\Indexes\app.
                string indexPathname = Path.Combine(indexProperties.locationTextBox!.Text, indexProperties.nameTextBox!.Text);

                Program._log.Info("CreateNewIndex() got OK - creating index " + indexPathname);
                SolutionIndex properties = new SolutionIndex(indexPathname, false, "", "");

                // This only passes the new properties to openIndex; nothing is written to Settings
                // here.
                await openIndex(Program.currentSolutionPathname, properties);

                Program._log.Info("Creation done.");
            }
            else
            {
                Program._log.Info("CreateNewIndex() got Cancel.");
                AskAgainIfVisualStudio();
            }
        });
    }

    /// <summary>
    /// Builds a CompositeIndex from the primary index plus every secondary index recorded for the
    /// solution, then installs it. If the primary index fails to open, the method returns and
    /// leaves Program.index unchanged. A secondary index that fails is dropped and the rest
    /// continue.
    /// </summary>
    private async Task openIndex(string? solutionPathname, SolutionIndex properties)
    {
        Index primaryIndex;
        try
        {
            primaryIndex = new Index();
            await primaryIndex.InitAsync(Program.searchController, properties, WriterMode.None);
        }
        catch (ESSIndexException e)
        {
            Program._log.Info("Failed to open primary index " + properties.indexPathname + ": " + e.Message);
            return;
        }

        CompositeIndex compositeIndex = new CompositeIndex(primaryIndex);

        if (solutionPathname != null)
        {
            List<SecondaryIndexEntry> entries = Settings.getSecondaryIndexes(solutionPathname);
            List<SecondaryIndexEntry> toRemove = new ();
            foreach (SecondaryIndexEntry entry in entries)
            {
                try
                {
                    // This reuses the properties parameter, so the failure log below names the
                    // secondary index that failed rather than the primary.
                    properties = entry.properties;
                    Index subIndex = new Index();
                    await subIndex.InitAsync(Program.searchController, properties, WriterMode.None);
                    compositeIndex.addIndex(subIndex, false);

                    // If a secondary index could only be opened read-only, the stored entry is
                    // marked read-only to match.
                    if (subIndex.openedReadOnly() && !properties.isReadOnly)
                    {
                        Settings.PartialLoad();
                        Settings.findSecondaryIndexEntry(solutionPathname, properties.indexPathname)!.properties.isReadOnly = true;
                        await Utils.SaveSettingsAsync();
                    }
                }
                catch (ESSIndexException e)
                {
                    Program._log.Info("Failed to open secondary index " + properties.indexPathname + ": " + e.Message);
                    toRemove.Add(entry);
                }
            }

            // Failed entries are removed after the loop, because removing from entries inside its
            // own foreach would throw.
            foreach (SecondaryIndexEntry entry in toRemove)
            {
                entries.Remove(entry);
            }

            // Once no secondary indexes remain, the solution's key is removed from the settings
            // instead of keeping an empty entry.
            if (entries.Count == 0 && Settings.secondaryIndexes.ContainsKey(solutionPathname))
            {
                Settings.PartialLoad();
                Settings.secondaryIndexes.Remove(solutionPathname);
                await Utils.SaveSettingsAsync();
            }
        }

        Program.index = compositeIndex;
        // Program.index is set even when there is no search controller to receive it.
        if (Program.searchController != null)
        {
            Program.searchController.setIndex(Program.index);
        }
    }

    // Walk up the folder tree until we find a file named PelneLin.autocreate
    // or we run out of parent folders.
    // Read the file; if it has an indexLocation setting, use that as the index location,
    // else use the MRU save folder.
    // Create the index if it doesn't already exist and apply the inclusion/exclusion settings,
    // then open the index.
    internal async Task<bool> respectAutocreate()
    {
        // The result is true only when an index was opened. It is false when no autocreate file is
        // found, when the user cancels reading it, when no usable folder can be made, or when
        // index creation fails.
        AutocreateSettings? autocreateSettings = null;
        string? indexName = null;
        string dir = Program.currentSolutionPathname;
        // If the solution path is an existing directory, start there; otherwise step up once first
        // (e.g. a .sln file whose parent directory contains the .autocreate file).
        if (CoreUtils.DirectoryExists(dir))
            dir = Path.TrimEndingDirectorySeparator(dir);
        else
            dir = Path.GetDirectoryName(dir)!;

        while (dir != null)
        {
            string autocreatePathname = Path.Combine(dir, "PelneLin.autocreate");
            if (File.Exists(autocreatePathname))
            {
                Program._log.Info("Found " + autocreatePathname + "; reading...");

                DialogResult tryMessageBox = DialogResult.Retry;
                // Only read failures and JSON parse failures lead to the Retry/Cancel prompt. Any
                // other exception leaves this method.
                while (tryMessageBox == DialogResult.Retry)
                {
                    string? failMessage = null;
                    try
                    {
                        string raw = File.ReadAllText(autocreatePathname);
                        // Backslashes are doubled because the replacement is inserted into JSON
                        // string literals. For example, C:\src becomes C:\\src.
                        string escapedDir = dir.Replace("\\", "\\\\");
                        // Both placeholders are replaced by the folder that holds the autocreate
                        // file, not by the solution's own folder.
                        raw = raw.Replace("$(RootDir)", escapedDir);
                        raw = raw.Replace("$(AutocreateDir)", escapedDir);
                        autocreateSettings = Newtonsoft.Json.JsonConvert.DeserializeObject<AutocreateSettings>(raw);
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    {
                        failMessage = "Failed to read " + autocreatePathname + ": \r\n\r\n" + e.Message;
                    }
                    catch (Newtonsoft.Json.JsonException e)
                    {
                        failMessage = "Failed to parse JSON in " + autocreatePathname + ": \r\n\r\n" + e.Message;
                    }

                    if (failMessage == null)
                    {
                        tryMessageBox = DialogResult.OK;
                    }
                    else
                    {
                        Program._log.Info(failMessage.Replace("\r", "").Replace("\n", "") + "; prompting for retry.");
                        tryMessageBox = await Utils.MessageBox_ShowAsync(failMessage + "\r\n\r\nRetry?",
                            Constants.ESS, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
                    }
                }

                if (tryMessageBox == DialogResult.Cancel)
                {
                    // Cancel gives up on autocreate, so the caller goes on to its normal prompt.
                    return false;
                }

                // The name is derived from a notional Autocreate.sln in the file's folder. Every
                // solution below that folder therefore gets the same index name.
                indexName = CoreUtils.deriveIndexFilename(Path.Combine(dir, "Autocreate.sln"));
                // Stops at the nearest autocreate file, so dir stays as that file's folder for use
                // as the index root below.
                break;
            }

            dir = Directory.GetParent(dir)?.FullName!;
        }

        // A null name means no autocreate file was found anywhere up the tree.
        if (indexName == null)
        {
            return false;
        }

        string? autocreateLocation;
        // A custom indexLocation is created if it is missing. If creating it fails,
        // lastNewIndexDir is used instead; with no setting, lastNewIndexDir is used directly.
        if (autocreateSettings?.indexLocation != null)
        {
            autocreateLocation = autocreateSettings.indexLocation;
            if (!CoreUtils.DirectoryExists(autocreateLocation))
            {
                Program._log.Info("Custom Autocreate folder " + autocreateLocation + " doesn't exist; creating it."
                    + autocreateLocation);
                try
                {
                    Directory.CreateDirectory(autocreateLocation);
                    Program._log.Info("Created custom Autocreate folder " + autocreateLocation);
                }
                catch (Exception e)
                {
                    Program._log.Info("Failed to create custom Autocreate folder " + autocreateLocation + ": " + e.Message
                        + "; falling back to lastNewIndexDir");
                    autocreateLocation = Settings.lastNewIndexDir;
                }
            }
        }
        else
        {
            autocreateLocation = Settings.lastNewIndexDir;
        }

        // If the autocreate folder doesn't exist, fall back to the default new-index folder,
        // creating that if needed.
        if (!CoreUtils.DirectoryExists(autocreateLocation))
        {
            Program._log.Info("Autocreate: folder " + autocreateLocation + " doesn't exist; falling back to " + Settings.defaultNewIndexDir);
            autocreateLocation = Settings.defaultNewIndexDir;
            if (!CoreUtils.DirectoryExists(autocreateLocation))
            {
                try
                {
                    Directory.CreateDirectory(autocreateLocation);
                    Program._log.Info("Autocreate: created folder " + autocreateLocation);
                }
                catch (Exception createException)
                {
                    Program._log.Info("Autocreate: failed to create folder " + autocreateLocation + ": " + createException.Message);
                    return false;
                }
            }
        }

        {
            string indexPathname = Path.Combine(autocreateLocation, indexName);

            SolutionIndex properties = new SolutionIndex(indexPathname, false, "", "");
            // A new index is created with the autocreate folder as its root. An index that already
            // exists is instead registered in the settings as this solution's index.
            if (!CoreUtils.DirectoryExists(indexPathname))
            {
                try
                {
                    await Index.createIndex(indexPathname, dir, Program.currentSolutionPathname);
                    Program._log.Info("Autocreate: created index " + indexPathname);
                }
                catch (Exception e)
                {
                    Program._log.Info("Autocreate: Failed to create index " + indexPathname + ": " + e.Message);
                    return false;
                }

                // The include and exclude lists from the file are written to the new index's
                // settings.xml. A missing list becomes an empty array.
                if (autocreateSettings != null)
                {
                    IndexSettings indexSettings = new IndexSettings();
                    List<string> inclusionPatterns = new List<string>();
                    List<string> exclusionPatterns = new List<string>();
                    if (autocreateSettings.includeList != null) inclusionPatterns.AddRange(autocreateSettings.includeList);
                    if (autocreateSettings.excludeList != null) exclusionPatterns.AddRange(autocreateSettings.excludeList);
                    indexSettings.ignoreGlobalInclusions = autocreateSettings.ignoreGlobalInclusions;
                    indexSettings.ignoreGlobalExclusions = autocreateSettings.ignoreGlobalExclusions;
                    indexSettings.inclusions = inclusionPatterns.ToArray();
                    indexSettings.exclusions = exclusionPatterns.ToArray();
                    indexSettings.save(Path.Combine(indexPathname, "settings.xml"));
                }
            }
            else
            {
                Program._log.Info("Autocreate: found index " + indexPathname);
                Settings.PartialLoad();
                Settings.ensureInAllIndexes(indexPathname);
                Settings.solutions[Program.currentSolutionPathname] = properties;
                await Utils.SaveSettingsAsync();
            }
            // Both branches end up opening the index, so a newly created index and an existing one
            // are used the same way.
            await openIndex(Program.currentSolutionPathname, properties);
            Program._log.Info("Autocreate: Done.");
            return true;
        }
    }

    /// <summary>
    /// Moves the settings entry from the old path to the canonical new path. If the solution has
    /// secondary indexes, the list moves too and each entry's solutionPathname is updated. Nothing
    /// is saved when the old path had no entry.
    /// </summary>
    public async Task onSolutionMovedAsync(string oldPathname, string newPathname)
    {
        if (!CrashDialog.emergencyStop)
        {
            try
            {
                Program._log.Info("OnSolutionMovedAsync()");

                Settings.PartialLoad();
                string? resolvedNew = CoreUtils.GetCanonicalPathName(newPathname);
                if (oldPathname != null && resolvedNew != null && resolvedNew != "")
                {
                    SolutionIndex? indexProperties;
                    Settings.solutions.TryGetValue(oldPathname, out indexProperties);
                    if (indexProperties != null)
                    {
                        Settings.solutions.Remove(oldPathname);
                        Settings.solutions[resolvedNew] = indexProperties;
                        if (Settings.secondaryIndexes.TryGetValue(oldPathname, out List<SecondaryIndexEntry>? entries))
                        {
                            Settings.secondaryIndexes.Remove(oldPathname);
                            Settings.secondaryIndexes[resolvedNew] = entries;
                            foreach (SecondaryIndexEntry e in entries)
                            {
                                e.solutionPathname = resolvedNew;
                            }
                        }
                        await Utils.SaveSettingsAsync();
                    }
                }
            }
            catch (Exception e)
            {
                CrashDialog.ShowCrashDialog_Fatal(e);
            }
        }
    }
}
