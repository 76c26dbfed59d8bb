/*
 * Connects a Visual Studio extension to a local hub service over loopback HTTP. It finds the hub's
 * port from a file under the roaming application-data folder, checks it with a health call, and
 * caches it until any request fails. For the active game project it runs two background loops that
 * share one cancellation token: one reads a server-sent event stream of action batches, the other
 * long-polls for reconciliation leases. Both confine targets to the project root, do editor work
 * on the UI thread, and queue each outcome in an outbox under a receipt id before flushing it, so
 * a receipt already held there is not executed again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Task = System.Threading.Tasks.Task;

namespace AuraVS
{
    /// <summary>
    /// Static state shared by both loops. The active project path and the stream token source
    /// change only under StreamLock; the hub port cache is filled under EndpointLock and cleared by
    /// any failed request.
    /// </summary>
    internal static class AuraHubClient
    {
        /// <summary>
        /// Short calls (health, auth, polls, posts) use a 10 second timeout; the reconciliation
        /// poll asks the hub to wait 5000 ms, which fits inside it.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// The action stream stays open indefinitely, so it has no client timeout; the read loop
        /// checks for an idle stream line by line with StreamIdleTimeoutMs instead.
        /// </summary>
        private static readonly HttpClient StreamHttp = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        /// <summary>
        /// Serializes port discovery, so callers arriving together after an invalidation share one
        /// file read and health check.
        /// </summary>
        private static readonly SemaphoreSlim EndpointLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Holds serialized results by receipt id; both handlers check it before executing and
        /// enqueue into it before flushing.
        /// </summary>
        private static readonly DurableOutbox Outbox = new DurableOutbox(DurableOutbox.DefaultStoragePath());
        /// <summary>
        /// Guards _activeProjectPath and _streamCancellation together so a project switch changes
        /// both at once.
        /// </summary>
        private static readonly object StreamLock = new object();
        private static string _activeProjectPath = "";
        private const string EngineName = "visualstudio";
        /// <summary>
        /// Sent URL-escaped as one comma-separated value in the stream query.
        /// </summary>
        private const string Capabilities = "OpenFile,ReportDiagnostics";
        /// <summary>
        /// The reconnect delay starts at 1000 ms and doubles up to MaxReconnectMs, so with these
        /// values it stays at 1000 ms. A stream that yields no line for 45000 ms is treated as
        /// dead.
        /// </summary>
        private const int MaxReconnectMs = 1000, StreamIdleTimeoutMs = 45000;
        /// <summary>
        /// Null until a health check passes; InvalidateEndpoint sets it back to null.
        /// </summary>
        private static int? _cachedPort;
        /// <summary>
        /// Token source shared by the current project's two loops; null when no project is active.
        /// </summary>
        private static CancellationTokenSource _streamCancellation;

        /// <summary>
        /// Fire-and-forget: the entry is written on the main thread as an informational
        /// activity-log record and the caller never waits. If the log service is missing or writing
        /// throws, the message is dropped.
        /// </summary>
        public static void LogActivity(string message)
        {
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                try
                {
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    var log = Package.GetGlobalService(typeof(SVsActivityLog)) as IVsActivityLog;
                    if (log == null) return;
                    log.LogEntry((uint)__ACTIVITYLOG_ENTRYTYPE.ALE_INFORMATION, "Avori", message);
                }
                catch { }
            });
        }

        // ----------------------------------------------------------------- discovery

        private static string ConfigDirectory
        {
            get
            {
                // Per-user roaming application-data folder where the hub's port file is read from.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AuraAI");
            }
        }

        /// <summary>
        /// Returns the cached port unless force is set. Otherwise it reads port.txt, rejects
        /// anything that is not an integer from 1 to 65535, and calls /hub/health. The port is
        /// cached only when that call succeeds with status "ok" and a non-empty version. Any
        /// failure throws and leaves the cache empty.
        /// </summary>
        private static async Task<int> ResolveHubPortAsync(bool force = false)
        {
            if (!force && _cachedPort.HasValue) return _cachedPort.Value;
            await EndpointLock.WaitAsync();
            try
            {
                // Checked again after taking the lock because another caller may have filled the
                // cache while this one waited.
                if (!force && _cachedPort.HasValue) return _cachedPort.Value;
                var portFile = Path.Combine(ConfigDirectory, "port.txt");
                // The file read runs on the thread pool so the caller's thread does not block on
                // disk I/O; a missing file throws here.
                var rawPort = await Task.Run(() => File.ReadAllText(portFile, Encoding.UTF8));
                // Example: " 5123\n" trims to 5123 and passes, while "0", "70000" or "abc" throw
                // before any network call.
                if (!int.TryParse(rawPort.Trim(), out var port) || port < 1 || port > 65535)
                    throw new InvalidOperationException("Avori endpoint is unavailable. Open Avori to start it.");
                // The health call uses the short-timeout client, so a port that accepts but never
                // answers fails within 10 seconds.
                using var healthResponse = await Http.GetAsync($"http://127.0.0.1:{port}/hub/health");
                healthResponse.EnsureSuccessStatusCode();
                var health = Deserialize<HubHealth>(await healthResponse.Content.ReadAsStringAsync());
                if (health == null || health.Status != "ok" || string.IsNullOrWhiteSpace(health.Version))
                    throw new InvalidOperationException("The discovered local service is not Avori.");
                _cachedPort = port;
                return port;
            }
            finally
            {
                // Released in finally so a failed read or health check does not leave later
                // callers waiting forever.
                EndpointLock.Release();
            }
        }

        /// <summary>
        /// Forces the next request to rediscover the port from the file and run the health check
        /// again.
        /// </summary>
        private static void InvalidateEndpoint() { _cachedPort = null; }

        /// <summary>
        /// Any failure, including cancellation or a non-success status, clears the cached port
        /// before rethrowing, so the next call rediscovers the hub.
        /// </summary>
        private static async Task<string> GetAsync(string endpoint, CancellationToken token = default)
        {
            try
            {
                var port = await ResolveHubPortAsync();
                using var response = await Http.GetAsync($"http://127.0.0.1:{port}{endpoint}", token);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
            catch
            {
                InvalidateEndpoint();
                throw;
            }
        }

        /// <summary>
        /// Serializes with the data-contract JSON serializer and sends through PostJsonAsync, so it
        /// gets the same error handling.
        /// </summary>
        private static async Task PostAsync<T>(string endpoint, T payload, CancellationToken token = default)
        {
            await PostJsonAsync(endpoint, Serialize(payload), token);
        }

        /// <summary>
        /// HTTP 410 becomes PermanentDeliveryRejectionException and is rethrown without clearing
        /// the port cache, because the hub did answer; every other failure clears it. The outbox
        /// flush uses this method as its sender.
        /// </summary>
        private static async Task PostJsonAsync(string endpoint, string bodyJson, CancellationToken token = default)
        {
            try
            {
                var port = await ResolveHubPortAsync();
                using var content = new StringContent(bodyJson, Encoding.UTF8, "application/json");
                using var response = await Http.PostAsync($"http://127.0.0.1:{port}{endpoint}", content, token);
                if (response.StatusCode == HttpStatusCode.Gone)
                    throw new PermanentDeliveryRejectionException("Avori permanently rejected a stale durable receipt.");
                response.EnsureSuccessStatusCode();
            }
            catch (PermanentDeliveryRejectionException) { throw; }
            catch
            {
                InvalidateEndpoint();
                throw;
            }
        }

        // ----------------------------------------------------------------- serialization helpers

        [DataContract]
        private sealed class HubHealth
        {
            [DataMember(Name = "status")] public string Status { get; set; }
            [DataMember(Name = "version")] public string Version { get; set; }
        }

        /// <summary>
        /// Only the authenticated flag is read; both loops wait and retry while it is false or the
        /// body is empty.
        /// </summary>
        [DataContract]
        private sealed class AuthStatus
        {
            [DataMember(Name = "authenticated")] public bool Authenticated { get; set; }
        }

        /// <summary>
        /// Serialized to JSON and passed URL-escaped as the stream query's metadata value.
        /// </summary>
        [DataContract]
        private sealed class ConnectorMetadata
        {
            [DataMember(Name = "connector_version")] public string ConnectorVersion { get; set; }
            [DataMember(Name = "host_version")] public string HostVersion { get; set; }
            [DataMember(Name = "editor_interactive")] public bool EditorInteractive { get; set; }
        }
        /// <summary>
        /// One step of a batch. Path is preferred over Name as the target. Offset is a zero-based
        /// character offset used only by InsertCode. BeforeHash, when set, must match the file's
        /// hash before the step runs.
        /// </summary>
        [DataContract]
        private sealed class AuraAction
        {
            [DataMember(Name = "type")] public string Type { get; set; }
            [DataMember(Name = "name")] public string Name { get; set; }
            [DataMember(Name = "path")] public string Path { get; set; }
            [DataMember(Name = "content")] public string Content { get; set; }
            [DataMember(Name = "offset")] public int? Offset { get; set; }
            [DataMember(Name = "before_hash")] public string BeforeHash { get; set; }
        }
        /// <summary>
        /// One event-stream frame. SessionId and Actions are required; the session, operation,
        /// attempt, fencing token, executor and project together form the receipt id.
        /// </summary>
        [DataContract]
        private sealed class ActionBatch
        {
            [DataMember(Name = "session_id")] public string SessionId { get; set; }
            [DataMember(Name = "operation_id")] public string OperationId { get; set; }
            [DataMember(Name = "attempt_id")] public string AttemptId { get; set; }
            [DataMember(Name = "fencing_token")] public long FencingToken { get; set; }
            [DataMember(Name = "actions")] public List<AuraAction> Actions { get; set; }
        }

        /// <summary>
        /// Outcome of one action. The three optional fields have EmitDefaultValue set to false, so
        /// they are left out of the JSON when null, as on a ReportDiagnostics result.
        /// </summary>
        [DataContract]
        private sealed class ActionResult
        {
            [DataMember(Name = "action_type")] public string ActionType { get; set; }
            [DataMember(Name = "name")] public string Name { get; set; }
            [DataMember(Name = "success")] public bool Success { get; set; }
            [DataMember(Name = "status")] public string Status { get; set; }
            [DataMember(Name = "message")] public string Message { get; set; }
            [DataMember(Name = "result_stage")] public string ResultStage { get; set; }
            [DataMember(Name = "postcondition_verified")] public bool PostconditionVerified { get; set; }
            [DataMember(Name = "project_path")] public string ProjectPath { get; set; }
            [DataMember(Name = "target_path", EmitDefaultValue = false)] public string TargetPath { get; set; }
            [DataMember(Name = "before_hash", EmitDefaultValue = false)] public string BeforeHash { get; set; }
            [DataMember(Name = "after_hash", EmitDefaultValue = false)] public string AfterHash { get; set; }
        }

        /// <summary>
        /// Sent to /hub/action_result through the outbox; CompileErrors is a newline-joined list
        /// built from error-severity diagnostics.
        /// </summary>
        [DataContract]
        private sealed class ActionResultPayload
        {
            [DataMember(Name = "session_id")] public string SessionId { get; set; }
            [DataMember(Name = "executor_id")] public string ExecutorId { get; set; }
            [DataMember(Name = "project_path")] public string ProjectPath { get; set; }
            [DataMember(Name = "operation_id")] public string OperationId { get; set; }
            [DataMember(Name = "attempt_id")] public string AttemptId { get; set; }
            [DataMember(Name = "fencing_token")] public long FencingToken { get; set; }
            [DataMember(Name = "receipt_id")] public string ReceiptId { get; set; }
            [DataMember(Name = "results")] public List<ActionResult> Results { get; set; }
            [DataMember(Name = "compile_errors")] public string CompileErrors { get; set; }
            [DataMember(Name = "diagnostics_collection_status")] public string DiagnosticsCollectionStatus { get; set; }
        }
        /// <summary>
        /// Kind is "file" with a 64-character lowercase hex digest, or "absent" with no digest;
        /// Path is project-relative with forward slashes.
        /// </summary>
        [DataContract]
        private sealed class ReconciliationPathState
        {
            [DataMember(Name = "path")] public string Path { get; set; }
            [DataMember(Name = "kind")] public string Kind { get; set; }
            [DataMember(Name = "sha256")] public string Sha256 { get; set; }
        }

        /// <summary>
        /// A lease from the reconciliation poll. Status "idle" means there is no work; otherwise
        /// ValidateReconciliationDelivery checks the fields before use, and the source fields are
        /// echoed back in the result.
        /// </summary>
        [DataContract]
        private sealed class ReconciliationDelivery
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
            [DataMember(Name = "expected_path_states")] public List<ReconciliationPathState> ExpectedPathStates { get; set; }
            [DataMember(Name = "diagnostics_required")] public bool DiagnosticsRequired { get; set; }
        }

        /// <summary>
        /// State is not_open, dirty_conflict or reloaded, as set by ReconcileNativeDocumentsAsync.
        /// </summary>
        [DataContract]
        private sealed class ReconciliationDocumentState
        {
            [DataMember(Name = "path")] public string Path { get; set; }
            [DataMember(Name = "state")] public string State { get; set; }
        }

        [DataContract]
        private sealed class ReconciliationResultPayload
        {
            [DataMember(Name = "operation_id")] public string OperationId { get; set; }
            [DataMember(Name = "attempt_id")] public string AttemptId { get; set; }
            [DataMember(Name = "fencing_token")] public long FencingToken { get; set; }
            [DataMember(Name = "receipt_id")] public string ReceiptId { get; set; }
            [DataMember(Name = "executor_id")] public string ExecutorId { get; set; }
            [DataMember(Name = "ide")] public string Ide { get; set; }
            [DataMember(Name = "project_path")] public string ProjectPath { get; set; }
            [DataMember(Name = "generation")] public string Generation { get; set; }
            [DataMember(Name = "source_operation_id")] public string SourceOperationId { get; set; }
            [DataMember(Name = "source_attempt_id")] public string SourceAttemptId { get; set; }
            [DataMember(Name = "source_fencing_token")] public long SourceFencingToken { get; set; }
            [DataMember(Name = "observed_path_states")] public List<ReconciliationPathState> ObservedPathStates { get; set; }
            [DataMember(Name = "document_states")] public List<ReconciliationDocumentState> DocumentStates { get; set; }
            [DataMember(Name = "diagnostics_status")] public string DiagnosticsStatus { get; set; }
        }
        /// <summary>
        /// Internal so callers can build entries through CreateDirtyDocument for
        /// PostContextUpdateAsync.
        /// </summary>
        [DataContract]
        internal sealed class DirtyDocument
        {
            [DataMember(Name = "path")] public string Path { get; set; }
            [DataMember(Name = "version")] public string Version { get; set; }
        }

        [DataContract]
        private sealed class ContextPayload
        {
            [DataMember(Name = "engine")] public string Engine { get; set; }
            [DataMember(Name = "project_path")] public string ProjectPath { get; set; }
            [DataMember(Name = "active_file")] public string ActiveFile { get; set; }
            [DataMember(Name = "active_object")] public string ActiveObject { get; set; }
            [DataMember(Name = "cursor_line")] public int CursorLine { get; set; }
            [DataMember(Name = "dirty_documents")] public List<DirtyDocument> DirtyDocuments { get; set; }
        }

        /// <summary>
        /// CaptureDiagnosticsAsync always leaves Code empty and sets Source to the engine name.
        /// </summary>
        [DataContract]
        private sealed class EditorDiagnostic
        {
            [DataMember(Name = "file")] public string File { get; set; }
            [DataMember(Name = "line")] public int Line { get; set; }
            [DataMember(Name = "column")] public int Column { get; set; }
            [DataMember(Name = "severity")] public string Severity { get; set; }
            [DataMember(Name = "code")] public string Code { get; set; }
            [DataMember(Name = "message")] public string Message { get; set; }
            [DataMember(Name = "source")] public string Source { get; set; }
        }

        [DataContract]
        private sealed class DiagnosticsPayload
        {
            [DataMember(Name = "editor")] public string Editor { get; set; }
            [DataMember(Name = "project_path")] public string ProjectPath { get; set; }
            [DataMember(Name = "workspace_path")] public string WorkspacePath { get; set; }
            [DataMember(Name = "active_file")] public string ActiveFile { get; set; }
            [DataMember(Name = "diagnostics")] public List<EditorDiagnostic> Diagnostics { get; set; }
        }

        /// <summary>
        /// Creates a new serializer on each call and returns the UTF-8 text of the written stream.
        /// Null members are written as JSON null unless EmitDefaultValue is false.
        /// </summary>
        private static string Serialize<T>(T value)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using var ms = new MemoryStream();
            serializer.WriteObject(ms, value);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// Blank input returns null, which callers treat as a missing or malformed response; text
        /// that is not valid JSON throws from ReadObject.
        /// </summary>
        private static T Deserialize<T>(string json) where T : class
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            var serializer = new DataContractJsonSerializer(typeof(T));
            using var ms = new MemoryStream(Encoding.UTF8.GetBytes(json));
            return serializer.ReadObject(ms) as T;
        }

        // ----------------------------------------------------------------- project path

        private static string WalkToGameProjectRoot(string candidate)
        {
            // Walks upward from a file or folder to the first directory holding a project marker.
            // A marker is a ProjectSettings/ProjectVersion.txt file together with an Assets
            // folder, a project.godot file, or any top-level *.uproject file. Returns empty when
            // none is found or any filesystem call throws.
            if (string.IsNullOrWhiteSpace(candidate)) return "";
            try
            {
                // Environment variables are expanded first, so a value such as
                // %USERPROFILE%\Game\Main.cs resolves before the walk starts.
                var current = Path.GetFullPath(Environment.ExpandEnvironmentVariables(candidate));
                // A file starts the walk at its own directory. A path that does not exist starts
                // at its parent, and if that parent is missing too the loop never runs.
                if (File.Exists(current)) current = Path.GetDirectoryName(current) ?? "";
                else if (!Directory.Exists(current)) current = Path.GetDirectoryName(current) ?? "";
                while (!string.IsNullOrEmpty(current) && Directory.Exists(current))
                {
                    if (File.Exists(Path.Combine(current, "ProjectSettings", "ProjectVersion.txt")) &&
                        Directory.Exists(Path.Combine(current, "Assets"))) return current;
                    if (File.Exists(Path.Combine(current, "project.godot"))) return current;
                    if (Directory.GetFiles(current, "*.uproject", SearchOption.TopDirectoryOnly).Length > 0)
                        return current;
                    // Stops at the drive root, where GetParent returns null, or when the parent
                    // equals the current directory.
                    var parent = Directory.GetParent(current)?.FullName;
                    if (string.IsNullOrEmpty(parent) || string.Equals(parent, current, StringComparison.OrdinalIgnoreCase))
                        break;
                    current = parent;
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// The active file's location wins; the solution file is used only when the active file
        /// sits under no recognised project root.
        /// </summary>
        public static string ResolveProjectPath(string activeFile, string solutionFile)
        {
            var fromActive = WalkToGameProjectRoot(activeFile);
            if (!string.IsNullOrEmpty(fromActive)) return fromActive;
            return WalkToGameProjectRoot(solutionFile);
        }

        // ----------------------------------------------------------------- context update

        public static async Task UpdateActiveProjectAsync(string projectPath)
        {
            // Switching projects restarts both background loops for the new path, and an empty
            // path stops them without starting new ones. A path equal to the current one, ignoring
            // case, returns without touching the running loops.
            var normalized = string.IsNullOrWhiteSpace(projectPath) ? "" : Path.GetFullPath(projectPath);
            CancellationTokenSource stale = null;
            CancellationTokenSource next = null;
            lock (StreamLock)
            {
                if (string.Equals(_activeProjectPath, normalized, StringComparison.OrdinalIgnoreCase)) return;
                _activeProjectPath = normalized;
                // The old token source is taken out under the lock but cancelled outside it, so
                // cancellation callbacks never run while StreamLock is held.
                stale = _streamCancellation;
                _streamCancellation = null;
                if (!string.IsNullOrEmpty(normalized))
                {
                    next = new CancellationTokenSource();
                    _streamCancellation = next;
                }
            }
            stale?.Cancel();
            stale?.Dispose();
            if (next != null)
            {
                // Both loops get the same token, so one Cancel stops both; they run on the thread
                // pool and are not awaited.
                _ = Task.Run(() => RunActionStreamLoopAsync(normalized, next.Token));
                _ = Task.Run(() => RunReconciliationLoopAsync(normalized, next.Token));
            }
            await Task.CompletedTask;
        }

        public static void StopActionStream()
        {
            CancellationTokenSource current;
            // Clears the project too, so a later public PostDiagnosticsAsync call does nothing
            // until a project is set again.
            lock (StreamLock) { _activeProjectPath = ""; current = _streamCancellation; _streamCancellation = null; }
            current?.Cancel(); current?.Dispose();
        }

        public static async Task PostContextUpdateAsync(string activeFile, int cursorLine, string projectPath, List<DirtyDocument> dirtyDocuments)
        {
            // Nothing is posted when there is no project or the active file lies outside it; an
            // empty active file also fails the containment check.
            if (string.IsNullOrWhiteSpace(projectPath) || !IsContained(projectPath, activeFile)) return;
            await PostAsync("/context/focus", new ContextPayload
            {
                Engine = EngineName,
                ProjectPath = Path.GetFullPath(projectPath),
                ActiveFile = Path.GetFullPath(activeFile),
                ActiveObject = "",
                CursorLine = cursorLine,
                DirtyDocuments = dirtyDocuments ?? new List<DirtyDocument>()
            });
        }

        /// <summary>
        /// The path is made absolute and a null version becomes an empty string.
        /// </summary>
        internal static DirtyDocument CreateDirtyDocument(string path, string version)
        {
            return new DirtyDocument { Path = Path.GetFullPath(path), Version = version ?? "" };
        }

        public static async Task OpenPanelAsync()
        {
            // Posts a ContextPayload with every field at its default, so the body carries nulls
            // and a zero cursor line.
            await PostAsync("/hub/open_panel", new ContextPayload());
        }

        private static string ExecutorId(string projectPath)
        {
            // Example: a project at C:\Games\Demo is made absolute, lowercased, hashed as UTF-8
            // with SHA-256, and cut to its first 12 hex characters. The id is visualstudio:
            // followed by those characters, and paths that differ only in case get the same id.
            return EngineName + ":" + Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(projectPath).ToLowerInvariant())).Substring(0, 12);
        }

        // ----------------------------------------------------------------- action SSE: IDE as live executor

        private static async Task RunActionStreamLoopAsync(string projectPath, CancellationToken token)
        {
            // Reconnects until the token is cancelled. Each connection checks authentication,
            // opens the event stream and handles each complete data frame in order. A closed
            // stream, an idle timeout, an HTTP error or a failing frame ends the connection and
            // leads to a delay and a new connection.
            var reconnectDelay = 1000;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var auth = Deserialize<AuthStatus>(await GetAsync("/auth_status", token));
                    // When not authenticated it waits and retries from the top without opening the
                    // stream; continue skips the shared reconnect delay at the bottom.
                    if (auth == null || !auth.Authenticated)
                    {
                        await Task.Delay(reconnectDelay, token);
                        reconnectDelay = Math.Min(reconnectDelay * 2, MaxReconnectMs);
                        continue;
                    }
                    var port = await ResolveHubPortAsync();
                    var executorId = ExecutorId(projectPath);
                    // Connector and host versions go into the metadata; either becomes empty when
                    // it is not available.
                    var connectorVersion = typeof(AuraHubClient).Assembly.GetName().Version?.ToString() ?? "";
                    var hostVersion = Environment.GetEnvironmentVariable("VisualStudioVersion") ?? "";
                    var metadataJson = Serialize(new ConnectorMetadata
                    {
                        ConnectorVersion = connectorVersion,
                        HostVersion = hostVersion,
                        EditorInteractive = true
                    });
                    // The string starts with the engine name because the URL below places it right
                    // after engine=. The result is
                    // engine=visualstudio&project_path=...&executor_id=...&capabilities=...&metadata=...,
                    // with each value URL-escaped.
                    var query = $"{EngineName}&project_path={Uri.EscapeDataString(projectPath)}&executor_id={Uri.EscapeDataString(executorId)}&capabilities={Uri.EscapeDataString(Capabilities)}&metadata={Uri.EscapeDataString(metadataJson)}";
                    using var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/hub/actions/stream?engine={query}");
                    request.Headers.Accept.ParseAdd("text/event-stream");
                    // ResponseHeadersRead returns as soon as the headers arrive, so the body can
                    // be read line by line while the hub keeps it open.
                    using var response = await StreamHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                    // A 401 becomes an exception, so it is logged and retried like any other
                    // failed connection.
                    if (response.StatusCode == HttpStatusCode.Unauthorized) throw new InvalidOperationException("Avori authentication expired.");
                    response.EnsureSuccessStatusCode();
                    // Reset only after a successful connect, so repeated failures keep the doubled
                    // delay.
                    reconnectDelay = 1000;
                    using var stream = await response.Content.ReadAsStreamAsync();
                    using var reader = new StreamReader(stream, Encoding.UTF8);
                    var data = new StringBuilder();
                    while (!token.IsCancellationRequested)
                    {
                        // Each read races a fresh 45 s delay. If the delay wins, a cancelled token
                        // throws as cancellation; otherwise a TimeoutException ends this
                        // connection. The unfinished read is abandoned when the reader is
                        // disposed.
                        var lineTask = reader.ReadLineAsync();
                        if (await Task.WhenAny(lineTask, Task.Delay(StreamIdleTimeoutMs, token)) != lineTask)
                        {
                            token.ThrowIfCancellationRequested();
                            throw new TimeoutException("Avori action stream heartbeat timed out.");
                        }
                        var line = await lineTask;
                        // Null means the hub closed the stream; the inner loop exits and the outer
                        // loop reconnects after the delay.
                        if (line == null) break;
                        // A blank line ends an event: the collected data lines are handled as one
                        // JSON frame and the buffer is cleared. An exception from the handler
                        // leaves this connection and forces a reconnect.
                        if (line.Length == 0)
                        {
                            if (data.Length > 0) { await HandleActionFrameAsync(data.ToString(), projectPath, executorId, token); data.Clear(); }
                            continue;
                        }
                        // Only data: lines are kept; event, id and comment lines are ignored.
                        // Several data lines in one event are joined with newlines, and leading
                        // spaces after the colon are trimmed, so "data: {}" adds {}.
                        if (line.StartsWith("data:", StringComparison.Ordinal))
                        {
                            if (data.Length > 0) data.Append('\n');
                            data.Append(line.Substring(5).TrimStart());
                        }
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
                catch (Exception ex)
                {
                    // The failure may mean the hub moved to another port, so the port is
                    // rediscovered on the next attempt.
                    InvalidateEndpoint();
                    LogActivity("Visual Studio bridge reconnecting: " + ex.GetType().Name + ": " + ex.Message);
                }
                // Reached after a normal stream end or a handled error; the delay is skipped once
                // cancelled.
                if (token.IsCancellationRequested) break;
                try { await Task.Delay(reconnectDelay, token); }
                catch (OperationCanceledException) { break; }
                reconnectDelay = Math.Min(reconnectDelay * 2, MaxReconnectMs);
            }
        }

        /// <summary>
        /// Long-polls for reconciliation leases until cancelled. Each round first flushes the
        /// outbox, so earlier queued results are retried before new work. It then checks
        /// authentication and asks the hub to hold the poll up to 5000 ms. Idle rounds go straight
        /// into the next poll; only failures wait, including a lease whose disk state does not
        /// match yet.
        /// </summary>
        private static async Task RunReconciliationLoopAsync(string projectPath, CancellationToken token)
        {
            var reconnectDelay = 1000;
            var executorId = ExecutorId(projectPath);
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await FlushDurableOutboxAsync(token);
                    var auth = Deserialize<AuthStatus>(await GetAsync("/auth_status", token));
                    if (auth == null || !auth.Authenticated)
                    {
                        await Task.Delay(reconnectDelay, token);
                        reconnectDelay = Math.Min(reconnectDelay * 2, MaxReconnectMs);
                        continue;
                    }
                    // The executor id, engine and project path identify this IDE instance to the
                    // hub; wait_ms lets the hub hold the request until a lease is ready.
                    var endpoint = "/hub/ide_reconciliation/poll?executor_id=" + Uri.EscapeDataString(executorId)
                        + "&ide=" + Uri.EscapeDataString(EngineName)
                        + "&project_path=" + Uri.EscapeDataString(projectPath)
                        + "&wait_ms=5000";
                    var delivery = Deserialize<ReconciliationDelivery>(await GetAsync(endpoint, token));
                    // An empty body, or status idle in any letter case, starts the next poll at
                    // once.
                    if (delivery == null || string.Equals(delivery.Status, "idle", StringComparison.OrdinalIgnoreCase))
                    {
                        reconnectDelay = MaxReconnectMs;
                        continue;
                    }
                    // A lease that fails validation or observation throws here and is retried on a
                    // later poll after the delay in the catch block.
                    await HandleReconciliationDeliveryAsync(delivery, projectPath, executorId, token);
                    reconnectDelay = MaxReconnectMs;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
                catch (Exception ex)
                {
                    InvalidateEndpoint();
                    LogActivity("Visual Studio reconciliation reconnecting: " + ex.GetType().Name + ": " + ex.Message);
                    if (token.IsCancellationRequested) break;
                    try { await Task.Delay(reconnectDelay, token); }
                    catch (OperationCanceledException) { break; }
                    reconnectDelay = Math.Min(reconnectDelay * 2, MaxReconnectMs);
                }
            }
        }

        /// <summary>
        /// Handles one lease. It validates the lease and builds a receipt id from the operation,
        /// attempt, fencing token, generation, executor and project. When the outbox already holds
        /// that receipt it only flushes. Otherwise it checks the disk against the expected states,
        /// reloads or closes matching open documents, checks the disk again, optionally collects
        /// diagnostics, and queues the result before flushing.
        /// </summary>
        private static async Task HandleReconciliationDeliveryAsync(ReconciliationDelivery delivery, string activeProjectPath, string executorId, CancellationToken token)
        {
            ValidateReconciliationDelivery(delivery, activeProjectPath);
            var receiptId = DurableOutbox.StableReceiptId("vs_ide_observation", new[]
            {
                delivery.OperationId, delivery.AttemptId, delivery.FencingToken.ToString(),
                delivery.Generation, executorId, activeProjectPath
            });
            // Membership is read before flushing, so the decision to skip rests on what the outbox
            // held when the lease arrived.
            var replayingPersistedResult = await Outbox.ContainsAsync(receiptId, token);
            await FlushDurableOutboxAsync(token);
            if (replayingPersistedResult) return;
            // Throws IOException when any path does not yet match the lease, before any editor
            // state is touched; this first result only acts as a gate.
            var observed = await Task.Run(() => ObserveExactPathStates(activeProjectPath, delivery.ExpectedPathStates), token);
            var documents = await ReconcileNativeDocumentsAsync(activeProjectPath, delivery.ExpectedPathStates);
            // Observed again after the UI work, and this second snapshot is what the result
            // reports.
            observed = await Task.Run(() => ObserveExactPathStates(activeProjectPath, delivery.ExpectedPathStates), token);
            var diagnosticsStatus = "not_requested";
            // A diagnostics failure is recorded as failed rather than thrown, so the path and
            // document observations are still reported.
            if (delivery.DiagnosticsRequired)
            {
                try
                {
                    var diagnostics = await CaptureDiagnosticsAsync();
                    await PostDiagnosticsAsync(diagnostics, activeProjectPath);
                    diagnosticsStatus = "complete";
                }
                catch { diagnosticsStatus = "failed"; }
            }
            var result = new ReconciliationResultPayload
            {
                OperationId = delivery.OperationId,
                AttemptId = delivery.AttemptId,
                FencingToken = delivery.FencingToken,
                ReceiptId = receiptId,
                ExecutorId = executorId,
                Ide = EngineName,
                ProjectPath = activeProjectPath,
                Generation = delivery.Generation,
                SourceOperationId = delivery.SourceOperationId,
                SourceAttemptId = delivery.SourceAttemptId,
                SourceFencingToken = delivery.SourceFencingToken,
                ObservedPathStates = observed,
                DocumentStates = documents,
                DiagnosticsStatus = diagnosticsStatus
            };
            // Queued before the flush, so the result stays in the outbox even if this flush fails
            // to send it.
            await Outbox.EnqueueAsync(receiptId, "/hub/ide_reconciliation/result",
                Serialize(result), token);
            await FlushDurableOutboxAsync(token);
        }

        /// <summary>
        /// Accepts a lease only if the protocol version is 1, every id and the generation are
        /// non-blank, both fencing tokens are positive, the project matches the active one ignoring
        /// case, and there are 1 to 512 paths. Each path must normalize to a relative form, appear
        /// once ignoring case, and be either a file with a lowercase hex SHA-256 or absent with no
        /// digest.
        /// </summary>
        private static void ValidateReconciliationDelivery(ReconciliationDelivery delivery, string activeProjectPath)
        {
            if (delivery.ProtocolVersion != 1
                || string.IsNullOrWhiteSpace(delivery.OperationId)
                || string.IsNullOrWhiteSpace(delivery.AttemptId)
                || delivery.FencingToken <= 0
                || string.IsNullOrWhiteSpace(delivery.Generation)
                || string.IsNullOrWhiteSpace(delivery.SourceOperationId)
                || string.IsNullOrWhiteSpace(delivery.SourceAttemptId)
                || delivery.SourceFencingToken <= 0)
            {
                throw new InvalidDataException("Avori sent an incomplete IDE reconciliation lease.");
            }
            // Path.GetFullPath throws ArgumentException on an empty project path, which also
            // rejects the lease.
            if (!string.Equals(Path.GetFullPath(delivery.ProjectPath ?? ""), Path.GetFullPath(activeProjectPath), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The reconciliation lease belongs to another project.");
            if (delivery.ExpectedPathStates == null || delivery.ExpectedPathStates.Count == 0 || delivery.ExpectedPathStates.Count > 512)
                throw new InvalidDataException("The reconciliation lease has an invalid path set.");
            var normalized = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var state in delivery.ExpectedPathStates)
            {
                // A null entry has a null path, which throws in normalization before state.Kind is
                // read. Example: "Assets/a.cs" and "assets\A.cs" normalize to keys that are equal
                // ignoring case, so they count as a repeat.
                var relative = NormalizeRelativeReconciliationPath(state?.Path);
                if (!normalized.Add(relative)) throw new InvalidDataException("The reconciliation lease repeats a path.");
                // Kind is compared with case-sensitive equality, so "File" is rejected.
                if (state.Kind != "file" && state.Kind != "absent")
                    throw new InvalidDataException("The reconciliation lease has an invalid path kind.");
                if (state.Kind == "file" && !IsSha256(state.Sha256))
                    throw new InvalidDataException("The reconciliation lease has an invalid file digest.");
                if (state.Kind == "absent" && !string.IsNullOrEmpty(state.Sha256))
                    throw new InvalidDataException("An absent reconciliation path cannot have a digest.");
            }
        }

        /// <summary>
        /// Reads each expected path from disk: existing files are hashed, and anything else counts
        /// as absent with an empty digest. The first mismatch in kind or digest throws IOException
        /// so the caller retries later; on success the list is returned sorted by path, ignoring
        /// case.
        /// </summary>
        private static List<ReconciliationPathState> ObserveExactPathStates(string projectPath, List<ReconciliationPathState> expectedStates)
        {
            var observed = new List<ReconciliationPathState>();
            foreach (var expected in expectedStates)
            {
                var relative = NormalizeRelativeReconciliationPath(expected.Path);
                var target = CanonicalActionPath(projectPath, relative);
                // File.Exists is false for a directory, so a directory at the path is reported as
                // absent.
                var exists = File.Exists(target);
                var kind = exists ? "file" : "absent";
                var digest = exists ? Hash(File.ReadAllBytes(target)) : "";
                // Digests are compared ignoring case; an absent expectation has no digest and is
                // compared against the empty string.
                if (!string.Equals(kind, expected.Kind, StringComparison.Ordinal)
                    || !string.Equals(digest, expected.Sha256 ?? "", StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("The requested filesystem generation is not durable yet.");
                }
                observed.Add(new ReconciliationPathState { Path = relative, Kind = kind, Sha256 = digest });
            }
            return observed.OrderBy(item => item.Path, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// On the UI thread, looks up each expected path in the running document table in path
        /// order and reports its buffer state. Clean open documents are synced with the file-change
        /// service and reloaded from disk; dirty ones are left alone and reported as
        /// dirty_conflict. Any other failure throws and fails the whole lease.
        /// </summary>
        private static async Task<List<ReconciliationDocumentState>> ReconcileNativeDocumentsAsync(string projectPath, List<ReconciliationPathState> expectedStates)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var runningDocuments = Package.GetGlobalService(typeof(SVsRunningDocumentTable)) as IVsRunningDocumentTable;
            var fileChange = Package.GetGlobalService(typeof(SVsFileChangeEx)) as IVsFileChangeEx;
            if (runningDocuments == null || fileChange == null)
                throw new InvalidOperationException("Visual Studio document services are unavailable.");
            var states = new List<ReconciliationDocumentState>();
            foreach (var expected in expectedStates.OrderBy(item => item.Path, StringComparer.OrdinalIgnoreCase))
            {
                var relative = NormalizeRelativeReconciliationPath(expected.Path);
                var target = CanonicalActionPath(projectPath, relative);
                IntPtr documentPointer = IntPtr.Zero;
                try
                {
                    // A failed lookup or a null data pointer both mean the file is not open.
                    if (!ErrorHandler.Succeeded(runningDocuments.FindAndLockDocument(0, target, out _, out _, out documentPointer, out _))
                        || documentPointer == IntPtr.Zero)
                    {
                        states.Add(new ReconciliationDocumentState { Path = relative, State = "not_open" });
                        continue;
                    }
                    // The pointer holds a COM reference; the finally block releases it on every
                    // exit, including continue and throw.
                    var persist = Marshal.GetObjectForIUnknown(documentPointer) as IVsPersistDocData;
                    if (persist == null) throw new InvalidOperationException("The open document has no native persistence service.");
                    // A nonzero dirty flag means unsaved edits; reloading would discard them, so
                    // the state is reported instead.
                    ErrorHandler.ThrowOnFailure(persist.IsDocDataDirty(out var dirty));
                    if (dirty != 0)
                    {
                        states.Add(new ReconciliationDocumentState { Path = relative, State = "dirty_conflict" });
                        continue;
                    }
                    ErrorHandler.ThrowOnFailure(fileChange.SyncFile(target));
                    // A reload failure is handled below: for a deleted file the buffer is closed,
                    // and for an existing file the failure code is thrown.
                    var reloadResult = persist.ReloadDocData(0);
                    if (ErrorHandler.Succeeded(reloadResult))
                    {
                        states.Add(new ReconciliationDocumentState { Path = relative, State = "reloaded" });
                        continue;
                    }
                    if (expected.Kind == "absent")
                    {
                        // A clean document deleted by Avori must not leave a stale, writable buffer.
                        if (!CloseExactDocumentWithoutSaving(target))
                            throw new InvalidOperationException("Visual Studio could not close the clean document removed by Avori.");
                        states.Add(new ReconciliationDocumentState { Path = relative, State = "not_open" });
                        continue;
                    }
                    ErrorHandler.ThrowOnFailure(reloadResult);
                }
                finally
                {
                    if (documentPointer != IntPtr.Zero) Marshal.Release(documentPointer);
                }
            }
            return states;
        }

        /// <summary>
        /// Must run on the UI thread. Closes the first open document whose full path equals the
        /// target, ignoring case, and discards its unsaved changes. Returns false when automation
        /// is unavailable, nothing matches, or every match throws.
        /// </summary>
        private static bool CloseExactDocumentWithoutSaving(string target)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(CloseExactDocumentWithoutSaving));
            var dte = Package.GetGlobalService(typeof(SDTE)) as EnvDTE.DTE;
            if (dte == null) return false;
            foreach (EnvDTE.Document document in dte.Documents)
            {
                try
                {
                    if (!string.Equals(Path.GetFullPath(document.FullName), target, StringComparison.OrdinalIgnoreCase)) continue;
                    document.Close(vsSaveChanges.vsSaveChangesNo);
                    return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Accepts only project-relative paths. Slashes become the platform separator, then rooted
        /// paths and any empty, dot, dot-dot or colon-bearing segment are rejected. Example: "
        /// Assets/Scripts/Player.cs " returns Assets/Scripts/Player.cs, while "Assets//x.cs" and
        /// "../x.cs" throw.
        /// </summary>
        private static string NormalizeRelativeReconciliationPath(string value)
        {
            var normalized = (value ?? "").Trim().Replace('/', Path.DirectorySeparatorChar);
            if (string.IsNullOrWhiteSpace(normalized) || Path.IsPathRooted(normalized))
                throw new InvalidDataException("A reconciliation path must be project-relative.");
            var segments = normalized.Split(Path.DirectorySeparatorChar);
            if (segments.Any(segment => string.IsNullOrWhiteSpace(segment) || segment == "." || segment == ".." || segment.Contains(":")))
                throw new InvalidDataException("A reconciliation path escapes the active project.");
            // Rejoined with forward slashes, the form reported back in observed states.
            return string.Join("/", segments);
        }

        /// <summary>
        /// Requires exactly 64 characters of lowercase hex, the form Hash produces; uppercase
        /// digests are rejected.
        /// </summary>
        private static bool IsSha256(string value)
        {
            return !string.IsNullOrEmpty(value) && value.Length == 64
                && value.All(character => (character >= '0' && character <= '9') || (character >= 'a' && character <= 'f'));
        }

        /// <summary>
        /// Handles one action batch frame; a malformed frame throws, which ends the stream
        /// connection. The receipt id decides whether the batch is skipped, as in reconciliation.
        /// Otherwise every action runs in order, diagnostics are collected once after all of them,
        /// and the payload is queued in the outbox before flushing.
        /// </summary>
        private static async Task HandleActionFrameAsync(string json, string projectPath, string executorId, CancellationToken token)
        {
            var batch = Deserialize<ActionBatch>(json);
            if (batch == null || string.IsNullOrWhiteSpace(batch.SessionId) || batch.Actions == null)
                throw new InvalidDataException("Avori sent a malformed action batch.");
            var receiptId = DurableOutbox.StableReceiptId("vs_action_result", new[]
            {
                batch.SessionId, batch.OperationId, batch.AttemptId, batch.FencingToken.ToString(),
                executorId, projectPath
            });
            var replayingPersistedResult = await Outbox.ContainsAsync(receiptId, token);
            await FlushDurableOutboxAsync(token);
            if (replayingPersistedResult) return;
            var results = new List<ActionResult>();
            // DispatchActionAsync catches its own exceptions, so a failed action is recorded and
            // the later actions still run.
            foreach (var action in batch.Actions)
                results.Add(await DispatchActionAsync(action, projectPath));
            var diagnostics = await CaptureDiagnosticsAsync();
            // A failed diagnostics post is reported in the result, as in reconciliation, so the
            // writes already applied are still persisted and reported.
            var diagnosticsStatus = "ready";
            try { await PostDiagnosticsAsync(diagnostics, projectPath); }
            catch { diagnosticsStatus = "failed"; }
            var compileErrors = string.Join("\n", diagnostics.Where(item => item.Severity == "error")
                .Select(item => $"{item.File}({item.Line},{item.Column}): error {item.Code}: {item.Message}"));
            // Null operation and attempt ids are sent as empty strings, while the receipt id above
            // was built from the original values.
            var payload = new ActionResultPayload
            {
                SessionId = batch.SessionId, ExecutorId = executorId, ProjectPath = projectPath,
                OperationId = batch.OperationId ?? "", AttemptId = batch.AttemptId ?? "",
                FencingToken = batch.FencingToken, ReceiptId = receiptId,
                Results = results, CompileErrors = compileErrors, DiagnosticsCollectionStatus = diagnosticsStatus
            };
            await Outbox.EnqueueAsync(receiptId, "/hub/action_result", Serialize(payload), token);
            await FlushDurableOutboxAsync(token);
        }

        /// <summary>
        /// PostJsonAsync is the sender, and the callback given for rejected receipts only logs the
        /// receipt id.
        /// </summary>
        private static Task FlushDurableOutboxAsync(CancellationToken token)
        {
            return Outbox.FlushAsync(PostJsonAsync, token,
                (receiptId, rejection) =>
                {
                    LogActivity("Avori discarded a permanently rejected receipt: " + receiptId);
                });
        }

        /// <summary>
        /// Runs one action and always returns a result rather than throwing: it starts from a
        /// failed result, and an exception only replaces its message. File actions resolve a
        /// contained target, check the optional before-hash and act. They then read the file back
        /// and need its bytes to equal the expected content before reporting success.
        /// </summary>
        private static async Task<ActionResult> DispatchActionAsync(AuraAction action, string projectPath)
        {
            var result = FailedResult(action, projectPath, "Action was not executed.");
            try
            {
                // ReportDiagnostics does no work here; the caller collects diagnostics after the
                // whole batch.
                if (action?.Type == "ReportDiagnostics")
                {
                    return new ActionResult
                    {
                        ActionType = action.Type,
                        Name = string.IsNullOrWhiteSpace(action.Name) ? "Report diagnostics" : action.Name,
                        Success = true,
                        Status = "completed",
                        Message = "Visual Studio completed a fresh diagnostics collection.",
                        ResultStage = "accepted",
                        PostconditionVerified = true,
                        ProjectPath = projectPath
                    };
                }
                // Path is used first and Name is the fallback; an empty target throws in
                // CanonicalActionPath.
                var target = CanonicalActionPath(projectPath, action?.Path ?? action?.Name ?? "");
                result.TargetPath = target;
                // A missing file reads as zero bytes, so its before-hash is the SHA-256 of empty
                // input.
                var before = await Task.Run(() => File.Exists(target) ? File.ReadAllBytes(target) : new byte[0]);
                result.BeforeHash = Hash(before);
                // The check runs only when the action carries a before-hash, and hex case is
                // ignored.
                if (!string.IsNullOrWhiteSpace(action?.BeforeHash) &&
                    !string.Equals(action.BeforeHash, result.BeforeHash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("The approved document changed before the action could run.");
                string normalizedInsertion = null;
                switch (action?.Type)
                {
                    case "WriteFile":
                    case "CreateFile":
                        // CreateFile refuses to replace an existing file; WriteFile creates or
                        // replaces.
                        await Task.Run(() => WriteProjectFile(target, Encoding.UTF8.GetBytes(action.Content ?? ""), action.Type == "CreateFile"));
                        break;
                    case "InsertCode":
                        if (!action.Offset.HasValue || action.Offset.Value < 0)
                            throw new InvalidOperationException("The approved insertion has no exact target offset.");
                        // The inserted text takes the file's own line-ending style, and the same
                        // normalized text is used for the readback below.
                        normalizedInsertion = NormalizeLineEndings(action.Content ?? "", Encoding.UTF8.GetString(before));
                        await InsertAtExactOffsetAsync(target, action.Offset.Value, normalizedInsertion, before);
                        break;
                    case "OpenFile":
                        // OpenFile needs the file to exist; it skips the content check below,
                        // though an after-hash is still recorded.
                        if (!File.Exists(target)) throw new FileNotFoundException("Approved file was not found.", target);
                        await OpenExactFileAsync(target);
                        break;
                    default:
                        // Unsupported types return with Success false and status unsupported; the
                        // target and before-hash are already filled in.
                        result.Status = "unsupported";
                        result.Message = "Unsupported action type in Visual Studio.";
                        return result;
                }
                var after = await Task.Run(() => File.ReadAllBytes(target));
                result.AfterHash = Hash(after);
                if (action.Type != "OpenFile")
                {
                    // For InsertCode the expected bytes are the before bytes decoded as UTF-8 with
                    // the insertion at Offset; for writes they are the raw UTF-8 Content. Example:
                    // before "ab", offset 1 and content "X" expect "aXb".
                    var expectedAfter = action.Type == "InsertCode"
                        ? Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(before).Insert(action.Offset.Value, normalizedInsertion ?? ""))
                        : Encoding.UTF8.GetBytes(action.Content ?? "");
                    if (!after.SequenceEqual(expectedAfter)) throw new IOException("Durable readback did not match the approved content.");
                }
                result.Success = true; result.Status = "completed";
                result.Message = "Action persisted and passed durable readback.";
                result.ResultStage = "persisted"; result.PostconditionVerified = true;
                return result;
            }
            catch (Exception ex) { result.Message = ex.Message; return result; }
        }

        /// <summary>
        /// Starting state for every dispatch; a null action gives an empty type and name.
        /// </summary>
        private static ActionResult FailedResult(AuraAction action, string projectPath, string message)
        {
            return new ActionResult
            {
                ActionType = action?.Type ?? "",
                Name = action?.Name ?? "",
                Success = false,
                Status = "failed",
                Message = message,
                ResultStage = "",
                PostconditionVerified = false,
                ProjectPath = projectPath
            };
        }

        /// <summary>
        /// Writes content to a uniquely named staging file beside the target, flushes it to disk,
        /// then moves it into place. A new or create-only target gets a plain move and an existing
        /// one gets File.Replace. A move onto an existing file throws, which is how create-only
        /// refuses to overwrite, and a leftover staging file is deleted.
        /// </summary>
        private static void WriteProjectFile(string target, byte[] content, bool createOnly)
        {
            var parent = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
            var staging = Path.Combine(parent, ".aura-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var stream = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(content, 0, content.Length);
                    // Flush(true) also flushes the operating system's buffers to disk before the
                    // file is moved into place.
                    stream.Flush(true);
                }
                if (createOnly) File.Move(staging, target);
                else if (File.Exists(target)) File.Replace(staging, target, null);
                else File.Move(staging, target);
            }
            finally { if (File.Exists(staging)) File.Delete(staging); }
        }

        /// <summary>
        /// Resolves a requested path against the project root and accepts rooted paths only when
        /// they fall inside it. Targets that leave the root or pass through a reparse point are
        /// rejected. Example: root C:\Game with request ..\x.txt resolves to C:\x.txt and throws
        /// UnauthorizedAccessException.
        /// </summary>
        private static string CanonicalActionPath(string projectPath, string requestedPath)
        {
            if (string.IsNullOrWhiteSpace(projectPath) || string.IsNullOrWhiteSpace(requestedPath))
                throw new InvalidOperationException("The approved action has no exact project target.");
            // Trailing separators are trimmed so the containment check adds exactly one separator
            // after the root.
            var root = Path.GetFullPath(projectPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var target = Path.GetFullPath(Path.IsPathRooted(requestedPath) ? requestedPath : Path.Combine(root, requestedPath));
            if (!IsContained(root, target)) throw new UnauthorizedAccessException("The approved target is outside the active game project.");
            RejectReparsePointTraversal(root, target);
            return target;
        }

        /// <summary>
        /// True when the candidate equals the project path, or starts with it plus a separator,
        /// ignoring case. The separator keeps C:\Game2\a.cs from counting as inside C:\Game. Blank
        /// input always returns false.
        /// </summary>
        private static bool IsContained(string projectPath, string candidate)
        {
            if (string.IsNullOrWhiteSpace(projectPath) || string.IsNullOrWhiteSpace(candidate)) return false;
            var project = Path.GetFullPath(projectPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var target = Path.GetFullPath(candidate);
            return string.Equals(project, target, StringComparison.OrdinalIgnoreCase) ||
                   target.StartsWith(project + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                   target.StartsWith(project + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Walks from the target, or from its directory when the target is not an existing file, up
        /// to and including the root. It throws if any existing entry on the way is a reparse point
        /// such as a symbolic link or junction. Entries that do not exist yet are skipped, so a new
        /// file in new folders checks only the folders that exist.
        /// </summary>
        private static void RejectReparsePointTraversal(string root, string target)
        {
            var current = File.Exists(target) ? target : Path.GetDirectoryName(target);
            while (!string.IsNullOrEmpty(current) && IsContained(root, current))
            {
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new UnauthorizedAccessException("The approved target traverses a link or junction.");
                if (string.Equals(current, root, StringComparison.OrdinalIgnoreCase)) break;
                current = Path.GetDirectoryName(current);
            }
        }

        /// <summary>
        /// Inserts text at a zero-based character offset. If the file is open, the buffer must
        /// match the approved before bytes exactly; the text is then inserted through the editor
        /// and the document saved. If it is not open, the offset is bounds-checked and the disk is
        /// re-read to confirm it still matches before the staging write.
        /// </summary>
        private static async Task InsertAtExactOffsetAsync(string target, int offset, string content, byte[] expectedBefore)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var dte = Package.GetGlobalService(typeof(SDTE)) as EnvDTE.DTE;
            if (dte == null) throw new InvalidOperationException("Visual Studio editor is unavailable.");
            Document document = null;
            foreach (Document candidate in dte.Documents)
            {
                try { if (string.Equals(Path.GetFullPath(candidate.FullName), target, StringComparison.OrdinalIgnoreCase)) { document = candidate; break; } }
                catch { }
            }
            if (document != null)
            {
                var text = document.Object("TextDocument") as TextDocument;
                if (text == null) throw new InvalidOperationException("The approved file is not an editable text document.");
                // The whole buffer is compared as UTF-8 bytes, so unsaved edits or any other
                // difference from the approved bytes stop the insertion.
                var current = text.StartPoint.CreateEditPoint().GetText(text.EndPoint);
                if (!Encoding.UTF8.GetBytes(current).SequenceEqual(expectedBefore))
                    throw new InvalidOperationException("The open document changed after approval, so Avori did not overwrite it.");
                // An offset beyond the buffer text makes the Substring below throw, and
                // DispatchActionAsync records that as a failed action.
                var edit = text.StartPoint.CreateEditPoint();
                // EnvDTE absolute offsets are one-based and count each line break, CRLF too, as one
                // character, so the zero-based character offset from the action is taken over the
                // text before it with CRLF folded, then shifted by one. Offset 0 becomes 1, which
                // inserts before the first character.
                edit.MoveToAbsoluteOffset(current.Substring(0, offset).Replace("\r\n", "\n").Length + 1);
                edit.Insert(content);
                // Saving writes the buffer to disk so the caller's readback sees the inserted
                // text.
                document.Save("");
                return;
            }
            // For a closed file the before bytes are decoded as UTF-8, and the offset may be at
            // most the text length; an offset equal to the length appends.
            var currentText = Encoding.UTF8.GetString(expectedBefore);
            if (offset > currentText.Length) throw new InvalidOperationException("The approved insertion offset is outside the target document.");
            var expectedAfter = Encoding.UTF8.GetBytes(currentText.Insert(offset, content));
            await Task.Run(() =>
            {
                // Read again just before writing, so changes made since the before-hash was taken
                // stop the write.
                var latest = File.Exists(target) ? File.ReadAllBytes(target) : new byte[0];
                if (!latest.SequenceEqual(expectedBefore)) throw new InvalidOperationException("The target document changed after approval, so Avori did not overwrite it.");
                WriteProjectFile(target, expectedAfter, false);
            });
        }

        /// <summary>
        /// Opens the target in its primary view on the UI thread and confirms that the opened
        /// document's full path is the target, ignoring case. Missing automation or a different
        /// document throws.
        /// </summary>
        private static async Task OpenExactFileAsync(string target)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var dte = Package.GetGlobalService(typeof(SDTE)) as EnvDTE.DTE;
            var window = dte?.ItemOperations.OpenFile(target, EnvDTE.Constants.vsViewKindPrimary);
            if (window?.Document == null || !string.Equals(Path.GetFullPath(window.Document.FullName), target, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Visual Studio did not open the exact approved document.");
        }

        /// <summary>
        /// SHA-256 as 64 lowercase hex characters with no separators, the same form IsSha256
        /// accepts.
        /// </summary>
        private static string Hash(byte[] content)
        {
            using var digest = SHA256.Create();
            return BitConverter.ToString(digest.ComputeHash(content)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Picks CRLF if the existing text has any CRLF, else LF if it has any LF, else the
        /// platform newline. CRLF and lone CR in the content are folded to LF first and then
        /// expanded. Example: existing "a\r\nb" with content "x\ny\rz" gives "x\r\ny\r\nz".
        /// </summary>
        private static string NormalizeLineEndings(string content, string existingText)
        {
            var newline = existingText.Contains("\r\n") ? "\r\n" : (existingText.Contains("\n") ? "\n" : Environment.NewLine);
            return (content ?? "").Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", newline);
        }

        /// <summary>
        /// Collects Error List items, from the supplied automation object when one is given, and
        /// posts them for the active project; does nothing when no project is active.
        /// </summary>
        public static async Task PostDiagnosticsAsync(EnvDTE.DTE dte = null)
        {
            var projectPath = "";
            lock (StreamLock) { projectPath = _activeProjectPath; }
            if (string.IsNullOrEmpty(projectPath)) return;
            await PostDiagnosticsAsync(await CaptureDiagnosticsAsync(dte), projectPath);
        }

        /// <summary>
        /// Reads at most the first 80 Error List items on the UI thread; the collection is
        /// one-based. High level maps to error, medium to warning and anything else to info. Items
        /// that throw when read are skipped, and a missing Error List gives an empty list.
        /// </summary>
        private static async Task<List<EditorDiagnostic>> CaptureDiagnosticsAsync(EnvDTE.DTE providedDte = null)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var dte = providedDte ?? (Package.GetGlobalService(typeof(SDTE)) as EnvDTE.DTE);
            var diagnostics = new List<EditorDiagnostic>();
            ErrorItems errorItems = null;
            try
            {
                errorItems = (dte as DTE2)?.ToolWindows?.ErrorList?.ErrorItems;
            }
            catch { }
            if (errorItems == null) return diagnostics;
            var count = Math.Min(errorItems.Count, 80);
            for (var i = 1; i <= count; i++)
            {
                try
                {
                    var item = errorItems.Item(i);
                    var severity = item.ErrorLevel == vsBuildErrorLevel.vsBuildErrorLevelHigh ? "error"
                        : (item.ErrorLevel == vsBuildErrorLevel.vsBuildErrorLevelMedium ? "warning" : "info");
                    diagnostics.Add(new EditorDiagnostic
                    {
                        File = item.FileName ?? "",
                        Line = item.Line,
                        Column = item.Column,
                        Severity = severity,
                        Code = "",
                        Message = item.Description ?? "",
                        Source = EngineName
                    });
                }
                catch { }
            }
            return diagnostics;
        }

        /// <summary>
        /// Switches to the UI thread to read the active document, which may lie outside the
        /// project; the project path is sent as both project and workspace path.
        /// </summary>
        private static async Task PostDiagnosticsAsync(List<EditorDiagnostic> diagnostics, string projectPath)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var dte = Package.GetGlobalService(typeof(SDTE)) as EnvDTE.DTE;
            var activeFile = dte?.ActiveDocument?.FullName ?? "";
            await PostAsync("/editor/diagnostics", new DiagnosticsPayload
            {
                Editor = EngineName,
                ProjectPath = projectPath,
                WorkspacePath = projectPath,
                ActiveFile = activeFile,
                Diagnostics = diagnostics
            });
        }
    }
}
