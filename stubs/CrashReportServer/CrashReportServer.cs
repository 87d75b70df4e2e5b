// Stand-in for the crash-report web server that the back end's crash dialog posts to (outside the project).
// Not product code: a small loopback HTTP/1.1 server for runs (reached through http_proxy) and tests.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs
{
    /// <summary>
    /// Accepts POST /cgi-bin/crash.py (origin form or, through a proxy setting, absolute form), stores each
    /// form-encoded report (dump, email, comments) as a text file in <see cref="Folder"/> and answers as
    /// the crash dialog expects.
    /// </summary>
    public class CrashReportServer
    {
        public const string ReportPath = "/cgi-bin/crash.py";
        public const string Received = "Crash report received. Thank you.";

        private TcpListener? _listener;
        private int _count;

        /// <summary>The folder the reports are stored in, one file each.</summary>
        public string Folder { get; }

        public CrashReportServer(string folder)
        {
            Folder = Path.GetFullPath(folder);
        }

        /// <summary>Listens on 127.0.0.1 at the port (0 = any free one) and returns the port.</summary>
        public int Start(int port)
        {
            Directory.CreateDirectory(Folder);
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _ = acceptLoop(_listener);
            return ((IPEndPoint)_listener.LocalEndpoint).Port;
        }

        public void Stop()
        {
            _listener?.Stop();
            _listener = null;
        }

        private async Task acceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return; // Stopped.
                }
                _ = serve(client);
            }
        }

        private async Task serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var (status, text) = await handle(stream);
                    byte[] body = Encoding.UTF8.GetBytes(text);
                    string head = $"HTTP/1.1 {status}\r\nContent-Type: text/plain; charset=utf-8\r\n" +
                                  $"Content-Length: {body.Length}\r\n" +
                                  (status.StartsWith("405") ? "Allow: POST\r\n" : "") + "Connection: close\r\n\r\n";
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
                    await stream.WriteAsync(body);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("crash-report stand-in: " + e.Message);
                }
            }
        }

        /// <summary>Reads one request and returns the status line's tail and the reply text.</summary>
        private async Task<(string, string)> handle(NetworkStream stream)
        {
            var buffer = new MemoryStream();
            var chunk = new byte[8192];
            int headerEnd;
            while ((headerEnd = indexOfBlankLine(buffer.GetBuffer(), (int)buffer.Length)) < 0)
            {
                int n = await stream.ReadAsync(chunk);
                if (n == 0) throw new IOException("connection closed before the request's headers ended");
                buffer.Write(chunk, 0, n);
            }
            string[] lines = Encoding.ASCII.GetString(buffer.GetBuffer(), 0, headerEnd).Split("\r\n");
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length != 3) return ("400 Bad Request", "Bad request.");
            string method = requestLine[0], target = requestLine[1];
            int contentLength = 0;
            foreach (string line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    contentLength = int.Parse(line.Substring(colon + 1).Trim());
            }
            string path = target.StartsWith("/") ? target : Uri.TryCreate(target, UriKind.Absolute, out Uri? uri) ? uri.AbsolutePath : "";
            int q = path.IndexOf('?');
            if (q >= 0) path = path.Substring(0, q);
            if (path != ReportPath) return ("404 Not Found", "Not found: " + path);
            if (method != "POST") return ("405 Method Not Allowed", "Only POST is allowed here.");

            var body = new MemoryStream();
            body.Write(buffer.GetBuffer(), headerEnd + 4, (int)buffer.Length - headerEnd - 4);
            while (body.Length < contentLength)
            {
                int n = await stream.ReadAsync(chunk);
                if (n == 0) throw new IOException("connection closed before the request's body ended");
                body.Write(chunk, 0, n);
            }
            var form = decodeForm(Encoding.UTF8.GetString(body.GetBuffer(), 0, contentLength));
            store(form);
            return ("200 OK", Received);
        }

        private static int indexOfBlankLine(byte[] data, int length)
        {
            for (int i = 0; i + 3 < length; i++)
                if (data[i] == '\r' && data[i + 1] == '\n' && data[i + 2] == '\r' && data[i + 3] == '\n')
                    return i;
            return -1;
        }

        private static Dictionary<string, string> decodeForm(string body)
        {
            var form = new Dictionary<string, string>();
            foreach (string pair in body.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = pair.Split('=', 2);
                form[unescape(kv[0])] = kv.Length > 1 ? unescape(kv[1]) : "";
            }
            return form;
        }

        private static string unescape(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

        private void store(Dictionary<string, string> form)
        {
            string name = $"report-{DateTime.Now:yyyyMMdd-HHmmss}-{Interlocked.Increment(ref _count)}.txt";
            var text = new StringBuilder();
            foreach (string field in new[] { "email", "comments", "dump" })
                text.Append("--- ").Append(field).Append('\n').Append(form.GetValueOrDefault(field, "(missing)")).Append('\n');
            File.WriteAllText(Path.Combine(Folder, name), text.ToString());
            Console.Error.WriteLine("crash-report stand-in: stored " + name);
        }

        /// <summary>Usage: CrashReportServer [port [folder]]; prints the port and runs until Ctrl+C or SIGTERM.</summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 0;
            var server = new CrashReportServer(args.Length > 1 ? args[1] : "crash-reports");
            Console.WriteLine(server.Start(port));
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
            server.Stop();
        }
    }
}
