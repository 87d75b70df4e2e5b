/*
 * Tests the dialog layer without a client: completeInit binds a form to an IDialogView, and
 * RecordingView logs each view update as a string so the exact traffic can be compared. The first
 * test checks that values set through setClientValue change the controls without calling the view,
 * while changes made in code are sent once the dialog is shown. The second checks that
 * dispatchJSEvent awaits async void handlers, applies a button's DialogResult and passes a
 * handler's exception on to its caller.
 */
using ESSInterfaces;
using Newtonsoft.Json.Linq;

namespace PelneLin.Tests;

public class FormsTests
{
    /// <summary>
    /// A dialog in the designer style with one control of each kind the tests use.
    /// </summary>
    private class TestDialog : Form
    {
        public TextBox box = new TextBox { Name = "box" };
        public CheckBox tick = new CheckBox { Name = "tick", Text = "Tick" };
        public ListView list = new ListView { Name = "list" };
        public Button ok = new Button { Name = "ok", DialogResult = DialogResult.OK };
        public Button cancel = new Button { Name = "cancel", DialogResult = DialogResult.Cancel };

        public TestDialog()
        {
            list.Items.Add(new ListViewItem("a", "/x"));
            list.Items.Add(new ListViewItem("b", "/y"));
            Controls.Add(box);
            Controls.Add(tick);
            Controls.Add(list);
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
        }
    }

    private class RecordingView : IDialogView
    {
        public List<string> calls = new List<string>();
        public void updateVisible(int id, bool visible) => calls.Add($"visible {id} {visible}");
        public void updateEnabled(int id, bool enabled) => calls.Add($"enabled {id} {enabled}");
        public void updateChecked(int id, bool checked_) => calls.Add($"checked {id} {checked_}");
        public void updateReadOnly(int id, bool readOnly) => calls.Add($"readOnly {id} {readOnly}");
        public void updateSelectedIndex(int id, int selectedIndex) => calls.Add($"selectedIndex {id} {selectedIndex}");
        public void updateLinkVisited(int id, bool visited) => calls.Add($"visited {id} {visited}");
        public void updateSelection(int id, int start, int end) => calls.Add($"selection {id} {start} {end}");
        public void updateText(int id, string text) => calls.Add($"text {id} {text}");
        /// <summary>
        /// The list view is serialized to compact JSON, so its items and selected indices can be
        /// compared as one string.
        /// </summary>
        public void updateListViewItems(int id, object listView) => calls.Add($"items {id} {JToken.FromObject(listView).ToString(Newtonsoft.Json.Formatting.None)}");
        public void updateComboBoxItems(int id, object comboBox) => calls.Add($"combo {id}");
        public void focus(int id) => calls.Add($"focus {id}");
        public void close() => calls.Add("close");
    }

    [Fact]
    public void ClientValuesAreStoredSilentlyAndCodeChangesAreSentOnceShown()
    {
        var dialog = new TestDialog();
        var view = new RecordingView();
        dialog.box.Text = "before";
        dialog.ok.Focus();
        dialog.completeInit(view);
        // The text set before completeInit sends nothing; the first updateView reports only the
        // focus given to ok.
        dialog.updateView();
        Assert.Equal(new[] { $"focus {dialog.ok.Id}" }, view.calls);
        view.calls.Clear();

        // Values coming from the client change the controls without any call to the view.
        dialog.box.setClientValue("typed");
        dialog.tick.setClientValue("true");
        dialog.list.setClientValue("1");
        Assert.Empty(view.calls);
        Assert.Equal("typed", dialog.box.Text);
        Assert.True(dialog.tick.Checked);
        Assert.Equal("b", dialog.list.SelectedItems[0].SubItems[0].Text);

        // Setting the text the box already holds adds no call, so only the change to "code" is
        // logged.
        dialog.box.Text = "typed";
        dialog.box.Text = "code";
        dialog.ok.Enabled = false;
        // Clearing the selection resends the whole list: the items and the now empty
        // SelectedIndices.
        dialog.list.SelectedIndices.Clear();
        Assert.Equal(new[]
        {
            $"text {dialog.box.Id} code",
            $"enabled {dialog.ok.Id} False",
            $"items {dialog.list.Id} {{\"Items\":[[\"a\",\"/x\"],[\"b\",\"/y\"]],\"SelectedIndices\":[]}}",
        }, view.calls);
    }

    [Fact]
    public async Task EventsWaitForAsyncVoidHandlersAndSetTheDialogResult()
    {
        var dialog = new TestDialog();
        dialog.completeInit(new RecordingView());
        bool finished = false;
        dialog.ok.Click += async (sender, e) =>
        {
            await Task.Delay(100);
            finished = true;
            // The handler resets DialogResult after its await. Seeing None after the click shows
            // that dispatchJSEvent waited for the handler to finish and did not just keep the
            // button's OK.
            dialog.DialogResult = DialogResult.None;
        };
        await dialog.ok.dispatchJSEvent("click");
        Assert.True(finished);
        Assert.Equal(DialogResult.None, dialog.DialogResult);

        await dialog.cancel.dispatchJSEvent("click");
        // With no handler to reset it, the cancel button's DialogResult is left on the form.
        Assert.Equal(DialogResult.Cancel, dialog.DialogResult);

        int changes = 0;
        dialog.list.ItemSelectionChanged += (sender, e) => changes++;
        // The client selects row 0 first, and the change event then raises ItemSelectionChanged
        // exactly once.
        dialog.list.setClientValue("0");
        await dialog.list.dispatchJSEvent("change");
        Assert.Equal(1, changes);

        // A click with no value from the client toggles the check box.
        await dialog.tick.dispatchJSEvent("click");
        Assert.True(dialog.tick.Checked);

        dialog.box.TextChanged += async (sender, e) =>
        {
            await Task.Yield();
            throw new InvalidOperationException("handler failed");
        };
        // The handler throws after yielding, so the exception is raised on a later continuation,
        // and the awaited dispatch is expected to rethrow it.
        await Assert.ThrowsAsync<InvalidOperationException>(() => dialog.box.dispatchJSEvent("change"));
    }
}
