using System.Net;
using Newtonsoft.Json.Linq;

namespace PelneLin.Tests;

public class DialogTests
{
    [Fact]
    public async Task ClickingADialogButtonRunsItsHandlersClosesTheDialogAndCallsBack()
    {
        using RpcTestClient client = new RpcTestClient();
        StartupForm startup = new StartupForm();
        TaskCompletionSource<DialogResult> closed = new TaskCompletionSource<DialogResult>();
        Utils.ShowModalDialog(startup, async result => closed.SetResult(result));

        JToken form = (await client.WaitFor("showDialog"))[0]!["form"]!;
        Assert.Equal("Form", (string)form["type"]!);
        Assert.Contains(form.SelectTokens("$..Name"), name => (string)name! == "useExistingButton");
        await client.Event("useExistingButton", "click");

        Assert.Equal(DialogResult.OK, await closed.Task);
        Assert.Same(startup.useExistingButton, startup.resultButton);
        await client.WaitFor("IDialogView.close");
    }

    [Fact]
    public async Task TypedValuesReachTheFormAndClosingWithNoResultGivesCancel()
    {
        using RpcTestClient client = new RpcTestClient();
        SettingsForm settingsForm = new SettingsForm(false);
        TaskCompletionSource<DialogResult> closed = new TaskCompletionSource<DialogResult>();
        Utils.ShowModalDialog(settingsForm, async result => closed.SetResult(result));
        await client.WaitFor("showDialog");

        await client.Event("exclusionsEdit", "change", new() { ["exclusionsEdit"] = "*.tmp\r\nbuild" });
        Assert.Equal("*.tmp\r\nbuild", settingsForm.exclusionsEdit.Text);
        Assert.DoesNotContain(client.Received, r => r.method == "IDialogView.updateText");

        List<string> ids = client.Received.Last(r => r.method == "showDialog").args.SelectTokens("$..Id").Select(id => (string)id!).ToList();
        await client.Call("onDialogClosed", ids);
        Assert.Equal(DialogResult.Cancel, await closed.Task);
    }

    [Fact]
    public async Task TheLicenceDialogSavesWhatIsTypedAndRefusesIt()
    {
        using RpcTestClient client = new RpcTestClient();
        Utils.ShowModalDialog(new LicenseForm());
        await client.WaitFor("showDialog");

        await client.Event("licenseTextBox", "change", new() { ["licenseTextBox"] = "Someone|1234|c2lnbmF0dXJl" });

        JToken message = await client.WaitFor("showMessageBox");
        Assert.Contains("signature", (string)message[0]!, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("Someone|1234|c2lnbmF0dXJl", File.ReadAllText(Settings.settingsPathname));
        Assert.False(Settings.isLicensed);
    }

    [Fact]
    public async Task TheCrashDialogSendsItsReportAndItsEmergencyStopRefusesOperationsUntilReEnabled()
    {
        string folder = Directory.CreateTempSubdirectory("PelneLinCrashReports").FullName;
        Stubs.CrashReportServer server = new Stubs.CrashReportServer(folder);
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + server.Start(0));
        try
        {
            using RpcTestClient client = new RpcTestClient();
            CrashDialog.ShowCrashDialog_NonFatal(new InvalidOperationException("test crash"));
            await client.WaitFor("showDialog");

            await client.Event("sendAndCloseButton", "click", new() { ["emergencyStopCheckBox"] = "true", ["emailTextBox"] = "me@example.org" });

            Assert.Contains("test crash", File.ReadAllText(Directory.GetFiles(folder).Single()));
            Assert.StartsWith("Crash report received", (string)(await client.WaitFor("showMessageBox"))[0]!);
            await client.WaitFor("setClientEmergencyStop", args => (bool)args[0]!["value"]!);
            await client.WaitFor("IDialogView.close");
            Assert.Equal("me@example.org", Settings.crashEmail);

            Assert.True(CrashDialog.emergencyStopWithWarning(OnWarning.OPERATION_NO));
            await client.WaitFor("showEmergencyStopWarning");
            await client.Call("reEnable");
            Assert.False(CrashDialog.emergencyStop);
        }
        finally
        {
            server.Stop();
        }
    }
}
