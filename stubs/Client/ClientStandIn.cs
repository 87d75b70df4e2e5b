// Stand-in for the IDE client (the IDE extension, outside the project). Not product code.
// It starts the back end, plays the client over the child's standard input and output (JSON-RPC 2.0 framed with
// "Content-Length: N\r\n\r\n" headers, as StreamJsonRpc's default HeaderDelimitedMessageHandler does), runs a script
// read from its own standard input and prints every message it gets on a line of its own.
using System.Diagnostics;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    /// <summary>
    /// Script lines run on the main thread: call waits up to 60 s for the reply with its id, set
    /// stores a value that the next control event carries, and waitfor scans printed lines past its
    /// last match until the text shows, time runs out or the connection ends. A reader thread
    /// prints incoming messages, keeps the latest showDialog form so control names map to Ids, and
    /// answers back-end requests from queues that answer lines fill, else with OK, an empty folder
    /// or null. _lock guards shared state, _writeLock keeps each header with its body, and fail
    /// kills the back end and exits with 1.
    /// </summary>
    public static class ClientStandIn
    {
        private const int TimeoutMs = 60_000;
        private static readonly object _writeLock = new(), _lock = new();
        private static readonly List<string> _lines = new();
        private static readonly Dictionary<int, ManualResetEventSlim> _pending = new();
        private static readonly Dictionary<string, Queue<JToken>> _answers = new();
        private static readonly Dictionary<string, string> _edits = new();
        private static Process _backEnd = null!;
        private static Stream _toBackEnd = null!;
        private static JObject? _form;
        private static int _nextId, _waitCursor;
        private static bool _ended;

        /// <summary>Usage: ClientStandIn [--] [back-end command line] &lt; script</summary>
        public static int Main(string[] args)
        {
            var command = args.SkipWhile(a => a == "--").ToList();
            if (command.Count == 0)
                command = ["dotnet", Path.Combine(repoRoot(), "PelneLin", "bin", "Debug", "net10.0", "PelneLin.dll")];
            var start = new ProcessStartInfo(command[0]) { RedirectStandardInput = true, RedirectStandardOutput = true };
            command.Skip(1).ToList().ForEach(start.ArgumentList.Add);
            Console.Error.WriteLine("client stand-in: starting " + string.Join(' ', command));
            _backEnd = Process.Start(start)!;
            _toBackEnd = _backEnd.StandardInput.BaseStream;
            var reader = new Thread(() => readLoop(new BufferedStream(_backEnd.StandardOutput.BaseStream))) { IsBackground = true };
            reader.Start();

            string? line;
            while ((line = Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                if (line != "" && !line.StartsWith('#'))
                    run(line);
            }
            _toBackEnd.Close();
            if (!_backEnd.WaitForExit(10_000))
                fail("the back end did not exit within 10 s of its input closing");
            reader.Join(2_000);
            return _backEnd.ExitCode;
        }

        private static void run(string line)
        {
            string[] parts = line.Split(' ', 2);
            string rest = parts.Length > 1 ? parts[1] : "";
            string[] words = rest.Split(' ', 2);
            string? tail = words.Length > 1 ? words[1] : null;
            switch (parts[0])
            {
                case "call":
                    int id = request(words[0], JArray.Parse(tail ?? "[]"));
                    if (!pending(id).Wait(TimeoutMs))
                        fail($"timeout waiting for the response to {id}");
                    break;
                case "notify":
                    send(new JObject { ["jsonrpc"] = "2.0", ["method"] = words[0], ["params"] = JArray.Parse(tail ?? "[]") });
                    break;
                case "waitfor":
                    waitFor(rest);
                    break;
                case "wait":
                    Thread.Sleep(int.Parse(rest));
                    break;
                case "set":
                    string setId = controlId(words[0]);
                    _edits[setId] = tail ?? "";
                    sendEvent(setId, "change");
                    break;
                case "click" or "dblclick" or "linkclick":
                    sendEvent(controlId(rest), parts[0]);
                    break;
                case "close":
                    closeDialog();
                    break;
                case "answer" when words[0] is "messagebox" or "input" or "folder" or "savefile":
                    lock (_lock)
                    {
                        if (!_answers.ContainsKey(words[0])) _answers[words[0]] = new Queue<JToken>();
                        _answers[words[0]].Enqueue(tail != null ? new JValue(tail) : words[0] == "folder" ? new JValue("") : JValue.CreateNull());
                    }
                    break;
                default:
                    fail("unknown script command: " + line);
                    break;
            }
        }

        /// <summary>Sends an onJSEvent with the values set since the last event; its response is printed when it comes.</summary>
        private static void sendEvent(string id, string eventType)
        {
            request("onJSEvent", new JArray(id, eventType, JObject.FromObject(_edits)));
            _edits.Clear();
        }

        /// <summary>The controls of the last shown form: every object with an Id and Controls, depth first.</summary>
        private static IEnumerable<JObject> controls()
        {
            JObject? form;
            lock (_lock) form = _form;
            form ??= fail<JObject>("no dialog has been shown");
            return form.DescendantsAndSelf().OfType<JObject>().Where(o => o["Id"] is JValue && o["Controls"] != null);
        }

        private static string controlId(string name) =>
            controls().FirstOrDefault(c => (string?)c["Name"] == name)?["Id"]!.ToString() ?? fail<string>("no control named " + name + " in the last dialog");

        private static void waitFor(string text)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(TimeoutMs);
            lock (_lock)
            {
                while (true)
                {
                    int found = _lines.FindIndex(_waitCursor, l => l.Contains(text));
                    if (found >= 0)
                    {
                        _waitCursor = found + 1;
                        return;
                    }
                    var left = deadline - DateTime.UtcNow;
                    if (_ended || left <= TimeSpan.Zero)
                        break;
                    Monitor.Wait(_lock, left);
                }
            }
            fail("timeout waiting for " + text);
        }

        private static void readLoop(Stream input)
        {
            try
            {
                while (readMessage(input) is JObject message)
                    receive(message);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("client stand-in: reading from the back end failed: " + e.Message);
            }
            lock (_lock)
            {
                _ended = true;
                Monitor.PulseAll(_lock);
                foreach (var id in _pending.Keys.ToList())
                    complete(id, "error " + id + " the back end closed the connection");
            }
        }

        private static void receive(JObject message)
        {
            JToken? id = message["id"];
            if (message["method"] is JToken method)
            {
                JToken parameters = message["params"] ?? JValue.CreateNull();
                if ((string?)method == "showDialog" && ((parameters as JArray)?.FirstOrDefault() ?? parameters) is JObject argument && argument["form"] is JObject form)
                    lock (_lock) _form = form;
                print(method + " " + parameters.ToString(Formatting.None));
                // A window the back end closes is closed, and the client says so, as the real one does.
                if ((string?)method == "IDialogView.close")
                    closeDialog();
                if (id != null)
                    answer(id, (string)method!);
            }
            else if (id != null)
            {
                JToken? error = message["error"];
                string text = error != null && error.Type != JTokenType.Null
                    ? "error " + id + " " + error["message"]
                    : "result " + id + " " + (message["result"] ?? JValue.CreateNull()).ToString(Formatting.None);
                lock (_lock) complete((int)id, text);
            }
        }

        /// <summary>Answers a request of the back end from the queued answers of its kind, or with an error.</summary>
        private static void answer(JToken id, string method)
        {
            string? kind = (method.EndsWith("Async") ? method[..^5] : method) switch
            {
                "showMessageBox" => "messagebox", "showInputBox" => "input", "showFolderBrowser" => "folder", "showSaveFile" => "savefile", _ => null
            };
            var reply = new JObject { ["jsonrpc"] = "2.0", ["id"] = id };
            if (kind == null)
            {
                reply["error"] = new JObject { ["code"] = -32601, ["message"] = "not supported by the client stand-in" };
            }
            else
            {
                lock (_lock)
                    reply["result"] = _answers.TryGetValue(kind, out var queue) && queue.Count > 0 ? queue.Dequeue()
                        : kind == "messagebox" ? "OK" : kind == "folder" ? "" : JValue.CreateNull();
            }
            send(reply);
        }

        private static void closeDialog()
        {
            request("onDialogClosed", new JArray { new JArray(controls().Select(c => c["Id"]!.ToString())) });
        }

        private static int request(string method, JArray parameters)
        {
            int id;
            lock (_lock)
            {
                id = ++_nextId;
                _pending[id] = new ManualResetEventSlim();
            }
            send(new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters });
            return id;
        }

        private static ManualResetEventSlim pending(int id)
        {
            lock (_lock) return _pending.TryGetValue(id, out var done) ? done : new ManualResetEventSlim(true);
        }

        /// <summary>Prints a response and releases a call waiting for it (caller holds _lock).</summary>
        private static void complete(int id, string text)
        {
            print(text);
            if (_pending.Remove(id, out var done))
                done.Set();
        }

        private static void print(string line)
        {
            lock (_lock)
            {
                Console.Out.WriteLine(line);
                _lines.Add(line);
                Monitor.PulseAll(_lock);
            }
        }

        private static void send(JObject message)
        {
            byte[] body = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            try
            {
                lock (_writeLock)
                {
                    _toBackEnd.Write(Encoding.ASCII.GetBytes("Content-Length: " + body.Length + "\r\n\r\n"));
                    _toBackEnd.Write(body);
                    _toBackEnd.Flush();
                }
            }
            catch (IOException e)
            {
                fail("writing to the back end failed: " + e.Message);
            }
        }

        /// <summary>Reads one framed message; null at the end of the stream.</summary>
        private static JObject? readMessage(Stream input)
        {
            int length = -1;
            while (true)
            {
                var header = new StringBuilder();
                int b;
                while ((b = input.ReadByte()) != '\n')
                {
                    if (b < 0) return null;
                    if (b != '\r') header.Append((char)b);
                }
                if (header.Length == 0 && length >= 0) break;
                string[] field = header.ToString().Split(':', 2);
                if (field.Length == 2 && field[0].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    length = int.Parse(field[1].Trim());
            }
            byte[] body = new byte[length];
            input.ReadExactly(body);
            using var json = new JsonTextReader(new StringReader(Encoding.UTF8.GetString(body))) { DateParseHandling = DateParseHandling.None };
            return JObject.Load(json);
        }

        private static string repoRoot()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "PelneLin.sln"))) return dir.FullName;
            return Directory.GetCurrentDirectory();
        }

        private static void fail(string message) => fail<object>(message);

        /// <summary>Prints the message, stops the back end and exits with 1.</summary>
        private static T fail<T>(string message)
        {
            print(message);
            try { _backEnd.Kill(true); } catch (Exception) { }
            Environment.Exit(1);
            return default!;
        }
    }
}
