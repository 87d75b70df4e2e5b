/*
 * Drives the back end's own jobs the way a client would. One test starts the built back end as a
 * separate process and exchanges Content-Length framed JSON-RPC over its standard streams. The
 * others use an RpcTestClient to call named methods and wait for the dialogs, page messages and
 * other calls the back end sends back. Settings is static and shared, so each test that changes
 * exclusions, the licence key, the trial days or the emergency stop puts it back in a finally
 * block. Small helpers match dialogs by form name and page messages by text, read a control's Text
 * out of a dialog's JSON, build a ready workspace and count search hits.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace PelneLin.Tests;

/// <summary>
/// The program's own jobs (start, intro page, settings, licence, about and links, crashes, trial),
/// each run through the back end as Program.Start joins it.
/// </summary>
public class ProgramJobsTests
{
    /// <summary>
    /// Predicate for WaitFor and Received: it holds when the first argument carries a form whose
    /// Name equals the given one.
    /// </summary>
    private static Func<JToken, bool> form(string name) => args => (string?)args[0]!["form"]!["Name"] == name;

    /// <summary>
    /// Matches a page message by a substring of its message text. openWorkspace passes the word
    /// Ready inside quotes, so that it matches the quoted JSON string and not just any text that
    /// contains the word.
    /// </summary>
    private static Func<JToken, bool> page(string text) => args => ((string)args[0]!["message"]!).Contains(text);

    /// <summary>
    /// Looks through every Controls array at any depth of the dialog JSON, so nested controls are
    /// found too. First throws when no control has the name, which fails the test.
    /// </summary>
    private static string text(JToken dialog, string name) => (string)dialog.SelectTokens("$..Controls[*]").First(c => (string?)c["Name"] == name)["Text"]!;

    /// <summary>
    /// A workspace folder of the given files with an index recorded for it, opened and ready.
    /// </summary>
    private static async Task openWorkspace(RpcTestClient client, params string[] nameAndText)
    {
        // Each call gets its own temporary folder: the workspace is ws beneath it, and the index
        // file ws.idx sits beside it, outside the indexed tree.
        string folder = Directory.CreateTempSubdirectory("PelneLinJobs").FullName;
        string ws = Path.Combine(folder, "ws");
        Directory.CreateDirectory(ws);
        // nameAndText alternates file name and contents, two entries per file; for example, four
        // strings write two files.
        for (int i = 0; i < nameAndText.Length; i += 2)
            File.WriteAllText(Path.Combine(ws, nameAndText[i]), nameAndText[i + 1]);
        string indexPathname = Path.Combine(folder, "ws.idx");
        // The index is created first and recorded under the workspace's canonical path, and
        // Settings is saved, all before the back end is told the workspace opened.
        await Index.createIndex(indexPathname, ws, ws);
        Settings.solutions[CoreUtils.GetCanonicalPathName(ws)] = new SolutionIndex(indexPathname, false, "", "");
        Settings.Save();
        await client.Call("onSolutionOpenedAsync", ws);
        // Opening returns before indexing is done, so the helper waits for the Ready status before
        // any search runs.
        await client.WaitFor("pageMessage", page("\"Ready\""));
    }

    /// <summary>
    /// Counts the Ready index statuses among page messages received so far. A test takes this count
    /// before a change and waits for it to grow, which tells it that a new re-index has finished.
    /// </summary>
    private static int ready(RpcTestClient client) => client.PageMessages().Count(m => (string?)m[0] == "setIndexStatus" && (string?)m[1] == "Ready");

    private static async Task search(RpcTestClient client, string query)
    {
        // Clear drops earlier messages so that the following WaitFor sees only what this search
        // sends.
        client.Clear();
        // Sends the query with its length as the caret position, then onSearch runs it.
        await client.Call("onQueryChanged", query, query.Length, false);
        await client.Call("onSearch", false, "");
    }

    /// <summary>
    /// Gives the number of rows in the results array of the first addResults that follows the
    /// search.
    /// </summary>
    private static async Task<int> hits(RpcTestClient client, string query)
    {
        await search(client, query);
        return ((JArray)(await client.WaitFor("addResults"))[0]!["results"]!).Count;
    }

    /// <summary>
    /// Builds count distinct consecutive days as yyyy-MM-dd strings; only their number matters.
    /// With 29 the trial test expects one day left, and with 30 it expects none.
    /// </summary>
    private static List<string> trialDays(int count) => Enumerable.Range(0, count).Select(d => new DateTime(2020, 1, 1).AddDays(d).ToString("yyyy-MM-dd")).ToList();

    [Fact]
    public void TheBackEndServesOnlyJsonRpcOnStandardOutputAndExitsWhenTheClientCloses()
    {
        // Runs the built back end through dotnet with redirected streams, to check that standard
        // output carries nothing but framed JSON-RPC.
        ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "PelneLin.dll"))
            { RedirectStandardInput = true, RedirectStandardOutput = true };
        // A fresh XDG_CONFIG_HOME gives the child process its own empty configuration folder.
        start.Environment["XDG_CONFIG_HOME"] = Directory.CreateTempSubdirectory("PelneLinMain").FullName;
        using Process backEnd = Process.Start(start)!;
        Stream output = backEnd.StandardOutput.BaseStream;
        // Content-Length counts bytes while body.Length counts chars; the two agree here because
        // the body is ASCII.
        string body = "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"onClientConnectedAsync\",\"params\":[\"vscode\"]}";
        backEnd.StandardInput.Write("Content-Length: " + body.Length + "\r\n\r\n" + body);
        backEnd.StandardInput.Flush();
        JObject? message;
        // Messages without an id are skipped until the first message that has one, which is taken
        // as the response; readMessage fails the test on anything unframed.
        while ((message = readMessage(output)) != null && message["id"] == null)
        {
        }
        // The connection call must answer 1.
        Assert.Equal(1, (int)message!["result"]!);

        // Closing standard input ends the client side. The back end must then finish its output,
        // exit within ten seconds and return exit code 0.
        backEnd.StandardInput.Close();
        // Reads to the end of the stream, so every trailing byte must still belong to a complete
        // framed message.
        while (readMessage(output) != null)
        {
        }
        Assert.True(backEnd.WaitForExit(10000));
        Assert.Equal(0, backEnd.ExitCode);
    }

    /// <summary>
    /// One JSON-RPC message, failing on anything else; null at the end of the stream.
    /// </summary>
    private static JObject? readMessage(Stream stream)
    {
        // Header bytes are read one at a time as chars, which is enough for the ASCII header,
        // until the blank line that ends it.
        StringBuilder header = new StringBuilder();
        while (!header.ToString().EndsWith("\r\n\r\n"))
        {
            int b = stream.ReadByte();
            // End of stream is accepted only between messages; a partly read header fails the
            // assertion that nothing was read.
            if (b < 0)
            {
                Assert.Equal("", header.ToString());
                return null;
            }
            header.Append((char)b);
        }
        // The header must be exactly one Content-Length line. Any other header, or stray text on
        // standard output, fails here with the header shown as the message.
        Match length = Regex.Match(header.ToString(), @"^Content-Length: (\d+)\r\n\r\n$");
        Assert.True(length.Success, header.ToString());
        byte[] body = new byte[int.Parse(length.Groups[1].Value)];
        // ReadExactly throws if the stream ends before the whole body has arrived, so a truncated
        // message fails the test.
        stream.ReadExactly(body);
        return JObject.Parse(Encoding.UTF8.GetString(body));
    }

    [Fact]
    public async Task TheIntroPageShowsOnceForVsAndAWorkspaceOpenedMeanwhileOpensAfterIt()
    {
        // Resets the shared flag so the intro page is due; the end of the test reads the flag back
        // from the saved settings file.
        Settings.seenIntroPage = false;
        using RpcTestClient client = new RpcTestClient("vscode");
        await client.Call("onClientConnectedAsync", "vs");
        await client.WaitFor("showDialog", form("IntroPage"));

        string ws = Directory.CreateTempSubdirectory("PelneLinJobs").FullName;
        // A workspace opened while the intro page is up must not show its StartupForm yet. The
        // form shows only after the intro page's button1 is clicked.
        await client.Call("onSolutionOpenedAsync", ws);
        Assert.DoesNotContain(client.Received, r => r.method == "showDialog" && form("StartupForm")(r.args));
        await client.Event("button1", "click");
        await client.WaitFor("showDialog", form("StartupForm"));

        // A second vs connection must not show the intro again, so exactly one IntroPage dialog
        // appears in everything received.
        await client.Call("onClientConnectedAsync", "vs");
        Assert.Single(client.Received, r => r.method == "showDialog" && form("IntroPage")(r.args));
        Assert.Contains("\"seenIntroPage\": true", File.ReadAllText(Settings.settingsPathname));
    }

    [Fact]
    public async Task TheSettingsDialogStoresNewExclusionsAndTheIndexDropsWhatTheyExclude()
    {
        // Keeps the shared exclusions so the finally block can restore them for other tests.
        string[] exclusions = Settings.exclusions;
        try
        {
            using RpcTestClient client = new RpcTestClient();
            // Both files contain the word shared, so both hit before the change; after *.secret is
            // excluded only a.cs should hit.
            await openWorkspace(client, "a.cs", "shared alpha", "b.secret", "shared beta");
            Assert.Equal(2, await hits(client, "shared"));

            await client.Call("onSettings");
            await client.WaitFor("showDialog", form("SettingsForm"));
            // The Ready count is taken before OK is clicked, so the wait below knows that a later
            // Ready came from the re-index after the change.
            int readyBefore = ready(client);
            // The edit box holds one pattern per CRLF-separated line; the existing patterns are
            // kept and *.secret is appended.
            string patterns = string.Join("\r\n", exclusions) + "\r\n*.secret";
            await client.Event("okButton", "click", new() { ["exclusionsEdit"] = patterns });
            await client.WaitFor("IDialogView.close");

            Assert.Contains("*.secret", Settings.exclusions);
            await client.WaitFor("pageMessage", _ => ready(client) > readyBefore);
            Assert.Equal(1, await hits(client, "shared"));
        }
        finally
        {
            Settings.exclusions = exclusions;
        }
    }

    [Fact]
    public async Task TheLicenceKeyDialogRefusesATypedKeyAndTheSearchPageStaysOnTrial()
    {
        try
        {
            using RpcTestClient client = new RpcTestClient();
            // A key typed into the box is stored in Settings.key as typed, even though a message
            // box follows.
            await client.Call("onLicenseKey");
            await client.WaitFor("showDialog", form("LicenseForm"));
            await client.Event("licenseTextBox", "change", new() { ["licenseTextBox"] = "Someone|1234|c2lnbmF0dXJl" });
            await client.WaitFor("showMessageBox");
            Assert.Equal("Someone|1234|c2lnbmF0dXJl", Settings.key);

            await client.CloseDialog();
            // The last setLicensedTo must still carry a label starting with Trial and a true flag.
            JArray licensedTo = client.PageMessages().Last(m => (string?)m[0] == "setLicensedTo");
            Assert.StartsWith("Trial", (string)licensedTo[1]!);
            Assert.True((bool)licensedTo[2]!);
        }
        finally
        {
            // Clears the shared key so other tests start without one.
            Settings.key = "";
        }
    }

    [Fact]
    public async Task AboutShowsTheAboutTextAndTheLinksOpenOutside()
    {
        using RpcTestClient client = new RpcTestClient();
        await client.Call("onAbout");
        JToken dialog = (await client.WaitFor("showDialog", form("AboutBox")))[0]!["form"]!;
        // The aboutLabel must carry exactly the text that CoreUtils.getAboutText returns.
        Assert.Equal(CoreUtils.getAboutText(), text(dialog, "aboutLabel"));
        await client.Event("okButton", "click");
        await client.WaitFor("IDialogView.close");

        // Each link call must send one openExternal, and the three urls must arrive in call order
        // with nothing else opened.
        foreach (string link in new[] { "onQuickStartGuide", "onWebsite", "onReportABug" })
            await client.Call(link);
        Assert.Equal(new[] { "https://vendor.example/source-search/manual.html", "http://vendor.example/source-search", "http://vendor.example/source-search/contact.html" },
            client.Received.Where(r => r.method == "openExternal").Select(r => (string)r.args[0]!["url"]!));
    }

    [Fact]
    public async Task TheCrashQuerysDialogSendsItsReportToTheCrashReportServer()
    {
        string folder = Directory.CreateTempSubdirectory("PelneLinCrashReports").FullName;
        // The stub server saves each report it receives as a file in this folder. Its Start(0)
        // returns the port it listens on, and the default proxy is pointed at that port.
        Stubs.CrashReportServer server = new Stubs.CrashReportServer(folder);
        // The crash dialog's HttpClient takes the proxy when it first sends; only this test sends.
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + server.Start(0));
        try
        {
            using RpcTestClient client = new RpcTestClient();
            // Searching for this query makes the back end fail, and the dump in its crash dialog
            // must show a DivideByZeroException.
            await search(client, "*ESSCRASH*");
            JToken dialog = (await client.WaitFor("showDialog", form("CrashDialog")))[0]!["form"]!;
            Assert.Contains("DivideByZeroException", text(dialog, "crashDump"));

            await client.Event("sendAndCloseButton", "click");
            Assert.StartsWith("Crash report received", (string)(await client.WaitFor("showMessageBox"))[0]!);
            await client.WaitFor("IDialogView.close");
            // Exactly one report file must arrive, and it must name maybeTriggerCrash.
            Assert.Contains("maybeTriggerCrash", File.ReadAllText(Directory.GetFiles(folder).Single()));
        }
        finally
        {
            // Stops the stub server even when an assertion has failed.
            server.Stop();
        }
    }

    [Fact]
    public async Task AClientCrashIsCopiedAndItsEmergencyStopRefusesOperationsUntilReEnabled()
    {
        try
        {
            using RpcTestClient client = new RpcTestClient();
            // Reports a client-side error by its name, message and stack, with a false last flag.
            await client.Call("reportClientCrash", "TypeError", "x is undefined", "at f (a.ts:1)", false);
            await client.WaitFor("showDialog", form("CrashDialog"));
            // Copy puts the report on the clipboard together with the typed email, as its last
            // line.
            await client.Event("copyButton", "click", new() { ["emailTextBox"] = "me@example.org" });
            string copied = (string)(await client.WaitFor("copyToClipboard"))[0]!["text"]!;
            Assert.Contains("TypeScript exception (TypeError): x is undefined", copied);
            Assert.EndsWith("Email: me@example.org", copied);

            // Closing with the emergency stop checked tells the client to set its stop.
            await client.Event("closeWithoutSending", "click", new() { ["emergencyStopCheckBox"] = "true" });
            await client.WaitFor("setClientEmergencyStop", args => (bool)args[0]!["value"]!);
            await client.WaitFor("IDialogView.close");
            client.Clear();
            await search(client, "alpha");
            await client.Call("onAbout");
            // search sends onQueryChanged and onSearch, so together with onAbout that makes three
            // refused calls. They give three warnings and nothing else.
            Assert.Equal(new[] { "showEmergencyStopWarning", "showEmergencyStopWarning", "showEmergencyStopWarning" }, client.Received.Select(r => r.method));

            // reEnable clears the stop on the client, and About shows its dialog again.
            await client.Call("reEnable");
            await client.WaitFor("setClientEmergencyStop", args => !(bool)args[0]!["value"]!);
            await client.Call("onAbout");
            await client.WaitFor("showDialog", form("AboutBox"));

            // Disable in the indexer's exception dialog sets the same stop, behind which the
            // indexer waits instead of ending.
            client.Clear();
            bool? keepGoing = null;
            // Calls the index host directly; the callback records the answer given to the indexer.
            CoreUtils.indexHost!.ShowCrashDialog_Indexer(new IOException("disk full"), goOn => keepGoing = goOn);
            await client.WaitFor("showDialog", form("IndexExceptionForm"));
            await client.Event("pauseButton", "click");
            await client.WaitFor("setClientEmergencyStop", args => (bool)args[0]!["value"]!);
            // A true answer means the indexer is told to carry on.
            Assert.True(keepGoing);
        }
        finally
        {
            // Clears the stop even if the test failed partway, since it would refuse later tests'
            // calls.
            CrashDialog.reEnable();
        }
    }

    [Fact]
    public async Task TheTrialRemindsNearItsEndAndStopsSearchingPastIt()
    {
        // Marks the intro as seen so the vs client goes straight to searching.
        Settings.seenIntroPage = true;
        try
        {
            using RpcTestClient client = new RpcTestClient("vs");
            await openWorkspace(client, "a.cs", "shared alpha");
            // With 29 trial days used, the next search shows a reminder with one day left and
            // still returns results; today is also added to the recorded trial days.
            Settings.trialDays = trialDays(29);
            Settings.Save();
            await search(client, "shared");
            JToken reminder = (await client.WaitFor("showDialog", form("TrialReminder")))[0]!["form"]!;
            Assert.Equal("You have 1 free trial day left.", text(reminder, "messageLabel"));
            await client.WaitFor("addResults");
            Assert.Contains(DateTime.Today.ToString("yyyy-MM-dd"), Settings.trialDays);

            // At 30 days the trial is over: after reconnecting, the search gets a message box
            // saying 0 days are left and no addResults.
            Settings.trialDays = trialDays(30);
            Settings.Save();
            await client.Call("onClientConnectedAsync", "vscode");
            await search(client, "shared");
            Assert.Contains("0 free trial days left", (string)(await client.WaitFor("showMessageBox"))[0]!["message"]!);
            Assert.DoesNotContain(client.Received, r => r.method == "addResults");
        }
        finally
        {
            // Empties the trial days so other tests see a trial that has not begun.
            Settings.trialDays = new List<string>();
        }
    }
}
