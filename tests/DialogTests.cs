/*
 * Shows a settings form modally through the RPC test client, sends a change event with typed text,
 * checks that the form's box holds it, then closes the dialog and expects the completion callback
 * to receive Cancel.
 */
namespace PelneLin.Tests;

public class DialogTests
{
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

        await client.CloseDialog();
        Assert.Equal(DialogResult.Cancel, await closed.Task);
    }
}
