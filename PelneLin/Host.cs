using System.Windows.Forms;
using StreamJsonRpc;
using ESSInterfaces;

namespace PelneLin;

/// <summary>
/// An ESS host composed of JSON-RPC-backed capability providers.
/// </summary>
internal sealed class RpcHost : IHost
{
    public JsonRpc Rpc
    {
        get;
    }

    public ISearchView View { get; }
    public IIdeController Ide { get; }
    public IMessageBox Messages { get; }
    public IPrompts Prompts { get; }
    public IDialogHost Dialogs { get; }
    public IDialogView DialogView { get; }
    public IProgressView Progress { get; }
    public ICrashView Crash { get; }

    public RpcHost(JsonRpc rpc)
    {
        Rpc = rpc;

        // Assemble the explicit JSON-RPC capability providers for this connection.
        RpcSender sender = new RpcSender(rpc);
        View = new RpcSearchView(sender);
        Ide = new RpcIdeController(sender);
        // Calls that expect a reply use typed proxies from Attach; one-way updates go through the
        // shared sender.
        Messages = new RpcMessageBox(sender, rpc.Attach<IMessageBoxClient>());
        Prompts = new RpcPrompts(rpc.Attach<IInputBoxClient>(), rpc.Attach<IFolderBrowserClient>());
        Dialogs = new RpcDialogHost(sender);
        DialogView = new RpcDialogView(sender);
        Progress = new RpcProgressView(sender);
        Crash = new RpcCrashView(sender);
    }

    /// <summary>
    /// Register the dialog and crash controllers as local RPC targets on this connection.
    /// </summary>
    public void RegisterDialogTargets()
    {
        // Incoming dialog and crash calls are wrapped so they run under Program.semaphore, in step
        // with other work that uses it.
        IDialogController dialogController = SynchronizationProxy<IDialogController>.Create(Utils.dialogController, Program.semaphore, true);
        Rpc.AddLocalRpcTarget(dialogController);

        ICrashController crashController = SynchronizationProxy<ICrashController>.Create(Utils.crashController, Program.semaphore, true);
        Rpc.AddLocalRpcTarget(crashController);
    }
}

/// <summary>
/// The host's message box, wrapping the JSON-RPC messageBoxClient interface.
/// </summary>
internal sealed class RpcMessageBox : IMessageBox
{
    private readonly RpcSender _sender;
    private readonly IMessageBoxClient _client;

    public RpcMessageBox(RpcSender sender, IMessageBoxClient client)
    {
        _sender = sender;
        _client = client;
    }

    public void Notify(string message, string title, MessageBoxIcon icon)
    {
        // The title is not sent, only the message and the icon name.
        _sender.Send("showMessageBox", new
        {
            message = message,
            icon = icon.ToString(),
        });
    }

    public async Task<DialogResult> ShowAsync(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        string result = await _client.showMessageBoxAsync(message, title, buttons.ToString(), icon.ToString());
        // A reply that doesn't parse as a DialogResult name gives None.
        Enum.TryParse(result, out DialogResult dialogResult);
        return dialogResult;
    }
}

/// <summary>
/// The host's input box and folder browser, wrapping those JSON-RPC client interfaces.
/// </summary>
internal sealed class RpcPrompts : IPrompts
{
    private readonly IInputBoxClient _inputBox;
    private readonly IFolderBrowserClient _folderBrowser;

    public RpcPrompts(IInputBoxClient inputBox, IFolderBrowserClient folderBrowser)
    {
        _inputBox = inputBox;
        _folderBrowser = folderBrowser;
    }

    public Task<string?> InputBoxAsync(string prompt, string title, string value, string invalidChars)
    {
        return _inputBox.showInputBoxAsync(prompt, title, value, invalidChars)!;
    }

    public Task<string?> FolderBrowserAsync(string directoryPath, string title)
    {
        return _folderBrowser.showFolderBrowserAsync(directoryPath, title)!;
    }

    public Task<string?> SaveFileAsync(string title)
    {
        return _folderBrowser.showSaveFileAsync(title)!;
    }
}

/// <summary>
/// The host's dialog presenter, sending dialogs to the remote client.
/// </summary>
internal sealed class RpcDialogHost : IDialogHost
{
    private readonly RpcSender _sender;

    public RpcDialogHost(RpcSender sender)
    {
        _sender = sender;
    }

    public void ShowDialog(Form form)
    {
        _sender.Send("showDialog", new
        {
            form = form,
        });
    }
}
