// Stand-in of the desktop hub service: the HTTP endpoints on 127.0.0.1 that AuraHubClient calls,
// with typed commands to sign in or out, send action batches and queue reconciliation leases.
// The JSON field names are those of the DataContracts in src/AuraHubClient.cs.
namespace AuraHubStandIn
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Task = System.Threading.Tasks.Task;

    public sealed class HubServer : IDisposable
    {
        private const string Usage = "usage: send <JSON array of actions> | reconcile [diagnostics] RELATIVE_PATH... | signout | signin | quit";
        private readonly TextWriter _output;
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();
        /// <summary>
        /// The newest fencing token issued for each operation; a receipt for anything else is stale.
        /// </summary>
        private readonly Dictionary<string, long> _issued = new Dictionary<string, long>();
        private readonly List<KeyValuePair<string, string>> _leases = new List<KeyValuePair<string, string>>();
        private readonly List<Stream> _streams = new List<Stream>();
        private bool _signedIn = true;
        private long _fencingToken;
        private string _streamProjectPath = "";
        private Batch _lastBatch;

        public HubServer(TextWriter output, int port = 0)
        {
            _output = output;
            Port = port > 0 ? port : FreePort();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        }

        public int Port { get; }

        private static string PortFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AuraAI", "port.txt");

        public void Start()
        {
            _listener.Start();
            Directory.CreateDirectory(Path.GetDirectoryName(PortFile));
            File.WriteAllText(PortFile, Port.ToString());
            _ = Task.Run(AcceptLoopAsync);
            _ = Task.Run(PingLoopAsync);
        }

        /// <summary>
        /// Runs one typed command; returns false for quit.
        /// </summary>
        public bool Execute(string line)
        {
            var command = (line ?? "").Trim();
            var verb = command.Split(' ')[0];
            var rest = command.Substring(verb.Length).Trim();
            switch (verb)
            {
                case "quit":
                    return false;
                case "signout":
                case "signin":
                    _signedIn = verb == "signin";
                    _output.WriteLine(_signedIn ? "signed in" : "signed out");
                    return true;
                case "send" when rest.Length > 0:
                    Send(Deserialize<List<BatchAction>>(rest));
                    return true;
                case "reconcile" when rest.Length > 0:
                    var words = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    var diagnostics = words[0] == "diagnostics";
                    if (diagnostics)
                    {
                        words.RemoveAt(0);
                    }

                    Reconcile(diagnostics, words);
                    return true;
                default:
                    _output.WriteLine(Usage);
                    return true;
            }
        }

        /// <summary>
        /// Queues a lease for the poll of one project, as the typed reconcile command does.
        /// </summary>
        public void QueueLease(string projectPath, string leaseJson)
        {
            lock (_lock)
            {
                _leases.Add(new KeyValuePair<string, string>(Path.GetFullPath(projectPath), leaseJson));
            }
        }

        public void Dispose()
        {
            _listener.Close();
            if (File.Exists(PortFile))
            {
                File.Delete(PortFile);
            }
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Send(List<BatchAction> actions)
        {
            var batch = new Batch { SessionId = NewId(), OperationId = NewId(), AttemptId = NewId(), Actions = actions };
            List<Stream> streams;
            lock (_lock)
            {
                batch.FencingToken = ++_fencingToken;
                _issued[batch.OperationId] = batch.FencingToken;
                _lastBatch = batch;
                streams = _streams.ToList();
            }

            var frame = "data: " + Serialize(batch) + "\n\n";
            foreach (var stream in streams)
            {
                WriteEvent(stream, frame);
            }

            _output.WriteLine($"sent operation {batch.OperationId} to {streams.Count} stream(s)");
        }

        private void Reconcile(bool diagnostics, List<string> paths)
        {
            if (string.IsNullOrEmpty(_streamProjectPath))
            {
                _output.WriteLine("no action stream is open, so there is no project to reconcile");
                return;
            }

            var lease = new Lease { Status = "lease", ProtocolVersion = 1, OperationId = NewId(), AttemptId = NewId(), Generation = NewId(), Phase = "observe", DiagnosticsRequired = diagnostics };
            lock (_lock)
            {
                lease.FencingToken = ++_fencingToken;
                _issued[lease.OperationId] = lease.FencingToken;
                lease.ProjectPath = _streamProjectPath;
                lease.SourceOperationId = _lastBatch?.OperationId;
                lease.SourceAttemptId = _lastBatch?.AttemptId;
                lease.SourceFencingToken = _lastBatch?.FencingToken ?? 0;
            }

            lease.ExpectedPathStates = paths.Select(path =>
            {
                var file = Path.Combine(lease.ProjectPath, path);
                return File.Exists(file)
                    ? new PathState { Path = path, Kind = "file", Sha256 = Sha256(File.ReadAllBytes(file)) }
                    : new PathState { Path = path, Kind = "absent" };
            }).ToList();
            QueueLease(lease.ProjectPath, Serialize(lease));
            _output.WriteLine($"queued lease {lease.OperationId} for {lease.ProjectPath}");
        }

        private async Task AcceptLoopAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    continue;
                }

                _ = Task.Run(() => HandleAsync(context));
            }
        }

        private async Task PingLoopAsync()
        {
            while (_listener.IsListening)
            {
                await Task.Delay(15000);
                List<Stream> streams;
                lock (_lock)
                {
                    streams = _streams.ToList();
                }

                foreach (var stream in streams)
                {
                    WriteEvent(stream, ": ping\n");
                }
            }
        }

        /// <summary>
        /// Writes to an open event stream; a stream whose client went away is dropped.
        /// </summary>
        private void WriteEvent(Stream stream, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            try
            {
                lock (stream)
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush();
                }
            }
            catch (Exception)
            {
                lock (_lock)
                {
                    _streams.Remove(stream);
                }
            }
        }

        private async Task HandleAsync(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = await reader.ReadToEndAsync();
                }

                var printed = $"{request.HttpMethod} {request.Url.PathAndQuery} {body}".TrimEnd();
                var route = request.HttpMethod + " " + request.Url.AbsolutePath;
                var query = request.QueryString;
                // A stream is printed once it is registered, so a send after the line reaches it.
                if (route != "GET /hub/actions/stream")
                {
                    _output.WriteLine(printed);
                }

                switch (route)
                {
                    case "GET /hub/health":
                        Reply(response, 200, "{\"status\":\"ok\",\"version\":\"" + typeof(HubServer).Assembly.GetName().Version + "\"}");
                        return;
                    case "GET /auth_status":
                        Reply(response, 200, "{\"authenticated\":" + (_signedIn ? "true" : "false") + "}");
                        return;
                    case "GET /hub/actions/stream":
                        response.ContentType = "text/event-stream";
                        response.SendChunked = true;
                        lock (_lock)
                        {
                            _streamProjectPath = query["project_path"] ?? "";
                            _streams.Add(response.OutputStream);
                        }

                        _output.WriteLine(printed);

                        WriteEvent(response.OutputStream, ": ping\n");
                        return;
                    case "GET /hub/ide_reconciliation/poll":
                        Reply(response, 200, await PollAsync(query["project_path"] ?? "", int.TryParse(query["wait_ms"], out var wait) ? wait : 0));
                        return;
                    case "POST /hub/action_result":
                    case "POST /hub/ide_reconciliation/result":
                        Reply(response, IsNewest(Deserialize<Receipt>(body)) ? 200 : 410, "{}");
                        return;
                    case "POST /context/focus":
                    case "POST /hub/open_panel":
                    case "POST /editor/diagnostics":
                        Reply(response, 200, "{}");
                        return;
                    default:
                        Reply(response, 404, "{}");
                        return;
                }
            }
            catch (Exception ex)
            {
                _output.WriteLine("hub error: " + ex.Message);
                try { Reply(response, 500, "{}"); }
                catch (Exception) { }
            }
        }

        private async Task<string> PollAsync(string projectPath, int waitMs)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(waitMs);
            var project = projectPath.Length == 0 ? "" : Path.GetFullPath(projectPath);
            while (true)
            {
                lock (_lock)
                {
                    var index = _leases.FindIndex(item => string.Equals(item.Key, project, StringComparison.OrdinalIgnoreCase));
                    if (index >= 0)
                    {
                        var lease = _leases[index].Value;
                        _leases.RemoveAt(index);
                        return lease;
                    }
                }

                if (DateTime.UtcNow >= deadline)
                {
                    return "{\"status\":\"idle\"}";
                }

                await Task.Delay(50);
            }
        }

        private bool IsNewest(Receipt receipt)
        {
            lock (_lock)
            {
                return receipt?.OperationId != null && _issued.TryGetValue(receipt.OperationId, out var newest) && newest == receipt.FencingToken;
            }
        }

        private static void Reply(HttpListenerResponse response, int status, string json)
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private static string NewId() => Guid.NewGuid().ToString("N");

        private static string Sha256(byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
        }

        private static string Serialize<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static T Deserialize<T>(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }

        [DataContract]
        private sealed class BatchAction
        {
            [DataMember(Name = "type")] public string Type { get; set; }
            [DataMember(Name = "name")] public string Name { get; set; }
            [DataMember(Name = "path")] public string Path { get; set; }
            [DataMember(Name = "content")] public string Content { get; set; }
            [DataMember(Name = "offset")] public int? Offset { get; set; }
            [DataMember(Name = "before_hash")] public string BeforeHash { get; set; }
        }

        [DataContract]
        private sealed class Batch
        {
            [DataMember(Name = "session_id")] public string SessionId { get; set; }
            [DataMember(Name = "operation_id")] public string OperationId { get; set; }
            [DataMember(Name = "attempt_id")] public string AttemptId { get; set; }
            [DataMember(Name = "fencing_token")] public long FencingToken { get; set; }
            [DataMember(Name = "actions")] public List<BatchAction> Actions { get; set; }
        }

        [DataContract]
        private sealed class PathState
        {
            [DataMember(Name = "path")] public string Path { get; set; }
            [DataMember(Name = "kind")] public string Kind { get; set; }
            [DataMember(Name = "sha256")] public string Sha256 { get; set; }
        }

        [DataContract]
        private sealed class Lease
        {
            [DataMember(Name = "status")] public string Status { get; set; }
            [DataMember(Name = "protocol_version")] public int ProtocolVersion { get; set; }
            [DataMember(Name = "operation_id")] public string OperationId { get; set; }
            [DataMember(Name = "attempt_id")] public string AttemptId { get; set; }
            [DataMember(Name = "fencing_token")] public long FencingToken { get; set; }
            [DataMember(Name = "generation")] public string Generation { get; set; }
            [DataMember(Name = "project_path")] public string ProjectPath { get; set; }
            [DataMember(Name = "phase")] public string Phase { get; set; }
            [DataMember(Name = "source_operation_id")] public string SourceOperationId { get; set; }
            [DataMember(Name = "source_attempt_id")] public string SourceAttemptId { get; set; }
            [DataMember(Name = "source_fencing_token")] public long SourceFencingToken { get; set; }
            [DataMember(Name = "expected_path_states")] public List<PathState> ExpectedPathStates { get; set; }
            [DataMember(Name = "diagnostics_required")] public bool DiagnosticsRequired { get; set; }
        }

        [DataContract]
        private sealed class Receipt
        {
            [DataMember(Name = "operation_id")] public string OperationId { get; set; }
            [DataMember(Name = "fencing_token")] public long FencingToken { get; set; }
        }
    }
}
