using System.Collections.Concurrent;
using System.Text;
using Nerdbank.Streams;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelneLin.Tests;

/// <summary>
/// Plays the client over an in-memory JSON-RPC connection to the back end, joined as Program.Main
/// joins it: records every notification and request it gets and answers the back end's requests
/// (message box, input box, folder and file prompts) from queued answers.
/// </summary>
internal sealed class RpcTestClient : IDisposable
{
    private readonly Stream _stream;
    private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JToken>> _pending = new();
    private readonly List<(string method, JToken args)> _received = new();
    private int _nextId;

    /// <summary>
    /// Answers by request kind ("messagebox", "input", "folder", "savefile"), taken in order.
    /// </summary>
    public readonly ConcurrentDictionary<string, ConcurrentQueue<string?>> answers = new();

    /// <summary>
    /// A new back end, joined as Main joins it, with settings in a new folder; a client kind
    /// connects it.
    /// </summary>
    public RpcTestClient(string? clientKind = "vscode")
    {
        TestSettings.UseTempFolder();
        (Stream backEnd, Stream client) = FullDuplexStream.CreatePair();
        _stream = client;
        Program.Start(backEnd, backEnd);
        _ = Task.Run(readLoop);
        if (clientKind != null)
        {
            Call("onClientConnectedAsync", clientKind).Wait();
        }
    }

    public void Answer(string kind, string? answer)
    {
        answers.GetOrAdd(kind, _ => new ConcurrentQueue<string?>()).Enqueue(answer);
    }

    public async Task<JToken> Call(string method, params object?[] arguments)
    {
        int id = Interlocked.Increment(ref _nextId);
        TaskCompletionSource<JToken> result = new TaskCompletionSource<JToken>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = result;
        await write(new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = JArray.FromObject(arguments) });
        return await result.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// The notifications and requests received so far.
    /// </summary>
    public List<(string method, JToken args)> Received
    {
        get { lock (_received) return _received.ToList(); }
    }

    /// <summary>
    /// Waits for a received message whose method begins with the given name and that fits; one
    /// received before the call counts too.
    /// </summary>
    public async Task<JToken> WaitFor(string method, Func<JToken, bool>? fits = null, int seconds = 30)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            foreach ((string m, JToken args) in Received)
            {
                if (m.StartsWith(method) && (fits == null || fits(args)))
                {
                    return args;
                }
            }
            await Task.Delay(20);
        }
        throw new TimeoutException("No " + method + " came; received: " + string.Join("\n", Received.Select(r => r.method + " " + r.args.ToString(Formatting.None))));
    }

    /// <summary>
    /// The page messages received so far, each as its JSON array.
    /// </summary>
    public List<JArray> PageMessages()
    {
        return Received.Where(r => r.method == "pageMessage").Select(r => page(r.args)).ToList();
    }

    private static JArray page(JToken args) => JArray.Parse((string)args[0]!["message"]!);

    /// <summary>
    /// Waits for a page message of that command that fits, and gives it as its JSON array.
    /// </summary>
    public async Task<JArray> WaitForPage(string command, Func<JArray, bool>? fits = null)
    {
        return page(await WaitFor("pageMessage", a => (string)page(a)[0]! == command && (fits == null || fits(page(a)))));
    }

    /// <summary>
    /// Reports the last dialog shown closed, as the client does when its window closes.
    /// </summary>
    public Task<JToken> CloseDialog()
    {
        return Call("onDialogClosed", Received.Last(r => r.method == "showDialog").args.SelectTokens("$..Id").Select(id => (string)id!).ToList());
    }

    /// <summary>
    /// The Id of the control with that Name in the last dialog shown.
    /// </summary>
    public string ControlId(string name)
    {
        JToken form = Received.Last(r => r.method == "showDialog").args[0]!["form"]!;
        return (string)form.SelectTokens("$..Controls[*]").Prepend(form).First(c => (string?)c["Name"] == name)["Id"]!;
    }

    /// <summary>
    /// Sends a dialog event as the client does, with the values the user typed keyed by control Id.
    /// </summary>
    public Task<JToken> Event(string controlName, string eventType, Dictionary<string, string>? valuesByName = null)
    {
        Dictionary<string, string> values = (valuesByName ?? new()).ToDictionary(p => ControlId(p.Key), p => p.Value);
        return Call("onJSEvent", ControlId(controlName), eventType, values);
    }

    public void Clear()
    {
        lock (_received) _received.Clear();
    }

    private async Task write(JObject message)
    {
        byte[] body = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
        byte[] header = Encoding.ASCII.GetBytes("Content-Length: " + body.Length + "\r\n\r\n");
        await _writeLock.WaitAsync();
        try
        {
            await _stream.WriteAsync(header);
            await _stream.WriteAsync(body);
            await _stream.FlushAsync();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private async Task readLoop()
    {
        while (true)
        {
            int length = 0;
            string line;
            while ((line = await readLine()) != "")
            {
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                {
                    length = int.Parse(line.Substring("Content-Length:".Length).Trim());
                }
            }
            byte[] body = new byte[length];
            await _stream.ReadExactlyAsync(body);
            JObject message = JObject.Parse(Encoding.UTF8.GetString(body));
            string? method = (string?)message["method"];
            if (method == null)
            {
                if (_pending.TryRemove((int)message["id"]!, out TaskCompletionSource<JToken>? result))
                {
                    if (message["error"] != null)
                        result.SetException(new Exception(message["error"]!.ToString()));
                    else
                        result.SetResult(message["result"] ?? JValue.CreateNull());
                }
                continue;
            }
            lock (_received) _received.Add((method, message["params"] ?? new JArray()));
            if (message["id"] != null)
            {
                string kind = method.Replace("Async", "") switch
                {
                    "showMessageBox" => "messagebox",
                    "showInputBox" => "input",
                    "showFolderBrowser" => "folder",
                    _ => "savefile",
                };
                string? answer = kind == "messagebox" ? "OK" : kind == "folder" ? "" : null;
                if (answers.TryGetValue(kind, out ConcurrentQueue<string?>? queue) && queue.TryDequeue(out string? queued))
                {
                    answer = queued;
                }
                await write(new JObject { ["jsonrpc"] = "2.0", ["id"] = message["id"], ["result"] = answer });
            }
        }
    }

    private async Task<string> readLine()
    {
        StringBuilder line = new StringBuilder();
        byte[] one = new byte[1];
        while (true)
        {
            await _stream.ReadExactlyAsync(one);
            if (one[0] == '\n')
            {
                return line.ToString().TrimEnd('\r');
            }
            line.Append((char)one[0]);
        }
    }

    /// <summary>
    /// Closes the workspace, so that its indexes stop, and the connection.
    /// </summary>
    public void Dispose()
    {
        Call("onSolutionClosedAsync").Wait();
        _stream.Dispose();
    }
}
