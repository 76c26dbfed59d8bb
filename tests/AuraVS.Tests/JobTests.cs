using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using DevEnvStandIn;
using EnvDTE;
using Xunit;

namespace AuraVS.Tests
{
    /// <summary>
    /// Each job through AuraPackage loaded into the stand-in IDE, as stubs/DevEnv loads it, against
    /// the in-process hub.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void PanelCommandPostsTheContextThenOpensThePanel()
        {
            using var session = new Session();
            var mark = Shared.Mark();
            session.Host.Execute("open " + session.Player);
            Shared.WaitForRequest(mark, "POST /context/focus");
            session.Host.Execute("panel");
            Shared.WaitForRequest(mark, "POST /hub/open_panel");
            var lines = Shared.Requests().Skip(mark).ToList();
            var focus = lines.FindIndex(line => line.StartsWith("POST /context/focus") && line.Contains("\"active_file\":\"" + session.Player + "\""));
            // FindIndex gives -1 when a line is missing, so the range check needs a focus post
            // naming this file to exist and to come no later than the open_panel post.
            Assert.InRange(focus, 0, lines.FindIndex(line => line.StartsWith("POST /hub/open_panel")));
        }

        [Fact]
        public void EditorContextFollowsTheActiveFileCaretAndDirtyBuffersInsideTheProjectOnly()
        {
            using var session = new Session("App");
            // App2 sits beside the App project and its path begins with the project's path as
            // text, so only a check by folder keeps it out of the context.
            var sibling = Path.Combine(Path.GetDirectoryName(session.Project), "App2", "Tool.cs");
            Directory.CreateDirectory(Path.GetDirectoryName(sibling));
            File.WriteAllText(sibling, "class Tool {}\n");
            var mark = Shared.Mark();
            session.Host.Execute("solution " + Path.Combine(session.Project, "App.sln"));
            // The sibling gets an unsaved edit; the first focus for Player must still list no
            // dirty documents, since that file is outside the project.
            session.Host.Execute("open " + sibling);
            session.Host.Execute("type // unsaved");
            session.Host.Execute("open " + session.Player);
            Shared.WaitForRequest(mark, "POST /context/focus", "\"active_file\":\"" + session.Player + "\"", "\"cursor_line\":1,\"dirty_documents\":[]", "\"project_path\":\"" + session.Project + "\"");

            session.Host.Execute("line 2");
            session.Host.Execute("type // edited");
            // dirty is the whole posted line, version included, so Matching counts repeats of
            // exactly this context.
            var dirty = Shared.WaitForRequest(mark, "POST /context/focus", "\"cursor_line\":2,\"dirty_documents\":[{\"path\":\"" + session.Player + "\",\"version\":\"");
            // While the buffer stays unsaved the same context is sent again about every 5 s.
            Shared.WaitFor(() => Shared.Matching(mark, dirty).Length >= 2, "the dirty-buffer heartbeat");
            session.Host.Execute("save");
            Shared.WaitForRequest(mark, "POST /context/focus", "\"cursor_line\":2,\"dirty_documents\":[]");
            Assert.Equal("class Player\n// edited{\n}\n", File.ReadAllText(session.Player));
            // No focus post from the mark on may name the sibling's folder.
            Assert.Empty(Shared.Matching(mark, "POST /context/focus", "App2"));
        }

        [Fact]
        public void BuildReportsTheErrorListWithSeverities()
        {
            using var session = new Session();
            // The mark is taken after Connect and after the error items, so the wait sees only
            // what the build posts.
            session.Connect();
            session.Host.Execute("error Assets/Scripts/Player.cs 3 5 CS1002: ; expected");
            session.Host.Execute("warning Assets/Scripts/Player.cs 1 1 CS0168: unused");
            // This Low item goes straight to the Ide's Error List and must come out with severity
            // info.
            session.Host.Ide.AddErrorItem(vsBuildErrorLevel.vsBuildErrorLevelLow, "Assets/Scripts/Player.cs", 2, 1, "a note");
            var mark = Shared.Mark();
            session.Host.Execute("build");
            var posted = Shared.WaitForRequest(mark, "POST /editor/diagnostics", "\"project_path\":\"" + session.Project + "\"");
            Assert.Contains("\"line\":3,\"message\":\"CS1002: ; expected\",\"severity\":\"error\"", posted);
            Assert.Contains("\"message\":\"CS0168: unused\",\"severity\":\"warning\"", posted);
            Assert.Contains("\"message\":\"a note\",\"severity\":\"info\"", posted);
        }

        [Fact]
        public void ActionBatchWritesCreatesInsertsAndOpensThenReportsEachResult()
        {
            using var session = new Session();
            var enemy = session.File("Assets/Scripts/Enemy.cs");
            File.WriteAllText(enemy, "class Enemy\n{\n}\n");
            // The open document has CR LF line breaks, which the editor counts as one character each.
            File.WriteAllText(session.Player, "class Player\r\n{\r\n}\r\n");
            session.Connect();
            session.Host.Execute("error Assets/Scripts/Player.cs 3 5 CS1002: ; expected");
            // Six actions: two file creations, inserts into a closed and an open document, an open
            // and a diagnostics report; all six must complete successfully.
            var result = session.Send("[{\"type\":\"WriteFile\",\"path\":\"Assets/Scripts/New.cs\",\"content\":\"class New {}\\n\"},"
                + "{\"type\":\"CreateFile\",\"path\":\"Assets/Made.cs\",\"content\":\"class Made {}\"},"
                + "{\"type\":\"InsertCode\",\"path\":\"Assets/Scripts/Enemy.cs\",\"content\":\"    int hp;\\r\\n\",\"offset\":14},"
                + "{\"type\":\"InsertCode\",\"path\":\"Assets/Scripts/Player.cs\",\"content\":\"    int score;\\n\",\"offset\":17},"
                + "{\"type\":\"OpenFile\",\"path\":\"Assets/Scripts/New.cs\"},{\"type\":\"ReportDiagnostics\"}]");

            Assert.Equal("class New {}\n", File.ReadAllText(session.File("Assets/Scripts/New.cs")));
            Assert.Equal("class Made {}", File.ReadAllText(session.File("Assets/Made.cs")));
            // Enemy.cs is closed: offset 14 is the end of "class Enemy\n{\n", and the inserted CR
            // LF comes out as the file's LF.
            Assert.Equal("class Enemy\n{\n    int hp;\n}\n", File.ReadAllText(enemy));
            // Player.cs is open: offset 17 ends "class Player\r\n{\r\n" counted in file
            // characters, which is 15 in the editor's count, and the inserted LF comes out as CR
            // LF.
            Assert.Equal("class Player\r\n{\r\n    int score;\r\n}\r\n", File.ReadAllText(session.Player));
            // OpenFile, the fifth action, leaves New.cs as the active document.
            Assert.Equal(session.File("Assets/Scripts/New.cs"), session.Host.Ide.ActiveDocument.FullName);
            Assert.Equal(6, Regex.Matches(result, "\"status\":\"completed\",\"success\":true").Count);
            Assert.Contains("\"after_hash\":\"a590ab8290c07ffd06e1e1fd34fda088198b2c6bb73abacd92de30deb88fb467\"", result);
            // The Error List item comes back as path(line,column): error : message.
            Assert.Contains("\"compile_errors\":\"Assets/Scripts/Player.cs(3,5): error : CS1002: ; expected\"", result);

            // A hub that is gone once the writes are done still gets their receipt when it is back.
            var outbox = new DurableOutbox(Shared.OutboxFile);
            // The outbox must be empty first, so any record seen later belongs to the batch sent
            // while the hub is away.
            Shared.WaitFor(() => outbox.CountAsync(CancellationToken.None).Result == 0, "the delivered receipt to leave the outbox");
            Shared.ForgetHubPort();
            File.WriteAllText(Shared.PortFile, "not a port");
            try
            {
                var mark = Shared.Mark();
                // The batch is sent while the port file holds no number; its receipt must then
                // show up in the outbox.
                Shared.Hub.Execute("send [{\"type\":\"WriteFile\",\"path\":\"Assets/Late.cs\",\"content\":\"x\"}]");
                Shared.WaitFor(() => outbox.CountAsync(CancellationToken.None).Result > 0, "the receipt of the writes made while the hub is away");
                // Once the port file names the hub again, the queued receipt is posted, naming
                // Late.cs and a failed diagnostics collection.
                File.WriteAllText(Shared.PortFile, Shared.Hub.Port.ToString());
                Shared.WaitForRequest(mark, "POST /hub/action_result", "Late.cs", "\"diagnostics_collection_status\":\"failed\"");
            }
            finally
            {
                // The hub and its port file serve every test, so the port is written back even
                // when an assertion fails.
                File.WriteAllText(Shared.PortFile, Shared.Hub.Port.ToString());
            }
        }

        [Fact]
        public void FailingActionsFailAloneWithTheirReason()
        {
            using var session = new Session();
            File.WriteAllText(session.File("Assets/Closed.cs"), "class Closed {}");
            session.Connect();
            // Six actions, of which only the last is valid; each failure must be reported on its
            // own while the rest still run.
            var result = session.Send("[{\"type\":\"CreateFile\",\"path\":\"Assets/Scripts/Player.cs\",\"content\":\"x\"},"
                + "{\"type\":\"WriteFile\",\"path\":\"../Escaped.cs\",\"content\":\"x\"},"
                + "{\"type\":\"WriteFile\",\"path\":\"Assets/Scripts/Player.cs\",\"content\":\"x\",\"before_hash\":\"" + new string('0', 64) + "\"},"
                + "{\"type\":\"InsertCode\",\"path\":\"Assets/Closed.cs\",\"content\":\"x\",\"offset\":16},"
                + "{\"type\":\"Teleport\",\"path\":\"Assets/Scripts/Player.cs\"},"
                + "{\"type\":\"WriteFile\",\"path\":\"Assets/Ok.cs\",\"content\":\"ok\"}]");

            // Five failures: CreateFile over the existing Player.cs, a path leading out of the
            // project, a WriteFile guarded by before_hash, an insert past the end and an unknown
            // action type.
            Assert.Equal(5, Regex.Matches(result, "\"success\":false").Count);
            Assert.Contains("outside the active game project", result);
            Assert.Contains("changed before the action could run", result);
            // Closed.cs holds "class Closed {}", 15 characters, so offset 16 is past its end.
            Assert.Contains("offset is outside the target document", result);
            Assert.Contains("\"status\":\"unsupported\"", result);
            // Player.cs keeps its text even though three of the actions target it.
            Assert.Equal("class Player\n{\n}\n", File.ReadAllText(session.Player));
            // ../Escaped.cs would resolve to the project's parent folder, where no file may
            // appear.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(session.Project), "Escaped.cs")));
            Assert.Equal("ok", File.ReadAllText(session.File("Assets/Ok.cs")));
        }

        [Fact]
        public void ReconciliationLeaseReportsSortedObservationsAndDocumentStates()
        {
            using var session = new Session();
            foreach (var name in new[] { "Enemy", "Made", "Gone" })
            {
                File.WriteAllText(session.File("Assets/Scripts/" + name + ".cs"), "class " + name + " {}\n");
            }

            session.Connect();
            session.Send("[{\"type\":\"ReportDiagnostics\"}]");
            // Made.cs gets an unsaved edit, Gone.cs is opened and then deleted on disk, and
            // Player.cs is opened clean before its file changes on disk; Enemy.cs is never opened.
            session.Host.Execute("open " + session.File("Assets/Scripts/Made.cs"));
            session.Host.Execute("type // unsaved");
            session.Host.Execute("open " + session.File("Assets/Scripts/Gone.cs"));
            session.Host.Execute("open " + session.Player);
            File.AppendAllText(session.Player, "// changed on disk\n");
            File.Delete(session.File("Assets/Scripts/Gone.cs"));
            var mark = Shared.Mark();
            // The paths are listed out of order; the result must list them sorted by path.
            Shared.Hub.Execute("reconcile Assets/Scripts/Player.cs Assets/Scripts/Made.cs Assets/Scripts/Gone.cs Assets/Scripts/Enemy.cs");

            var result = Shared.WaitForRequest(mark, "POST /hub/ide_reconciliation/result");
            // Each state follows from the setup: Enemy was never open, Gone is no longer open,
            // Made keeps its unsaved buffer as a conflict, and Player is reloaded from disk.
            Assert.Contains("\"document_states\":[{\"path\":\"Assets/Scripts/Enemy.cs\",\"state\":\"not_open\"},{\"path\":\"Assets/Scripts/Gone.cs\",\"state\":\"not_open\"},"
                + "{\"path\":\"Assets/Scripts/Made.cs\",\"state\":\"dirty_conflict\"},{\"path\":\"Assets/Scripts/Player.cs\",\"state\":\"reloaded\"}]", result);
            // The deleted file is observed as absent with an empty digest, the others as files
            // with 64-hex digests.
            Assert.Matches("\"observed_path_states\":\\[\\{\"kind\":\"file\",\"path\":\"Assets/Scripts/Enemy.cs\",\"sha256\":\"[0-9a-f]{64}\"\\},"
                + "\\{\"kind\":\"absent\",\"path\":\"Assets/Scripts/Gone.cs\",\"sha256\":\"\"\\},\\{\"kind\":\"file\",\"path\":\"Assets/Scripts/Made.cs\"", result);
            // The document of the deleted Gone.cs is no longer among the IDE's documents.
            Assert.DoesNotContain(session.Host.Ide.Documents.Cast<Document>(), document => document.FullName.EndsWith("Gone.cs"));
        }

        [Fact]
        public void LeasesThatFailValidationGetNoResult()
        {
            using var session = new Session();
            session.Connect();
            session.Send("[{\"type\":\"ReportDiagnostics\"}]");
            // This is the lowercase hex SHA-256 of Player.cs, so the bad-project lease differs
            // from a valid one only in the project it names.
            var hash = BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(session.Player))).Replace("-", "").ToLowerInvariant();
            var other = Shared.UnityProject();
            var mark = Shared.Mark();
            // Each lease breaks one rule: a digest that is neither lowercase nor 64 characters,
            // two paths equal but for letter case, and a project other than the session's.
            Shared.Hub.QueueLease(session.Project, Lease("bad-digest", session.Project, "{\"path\":\"Assets/Scripts/Player.cs\",\"kind\":\"file\",\"sha256\":\"ABC\"}"));
            Shared.Hub.QueueLease(session.Project, Lease("bad-repeat", session.Project, "{\"path\":\"Assets/a.cs\",\"kind\":\"absent\"},{\"path\":\"assets/A.cs\",\"kind\":\"absent\"}"));
            Shared.Hub.QueueLease(session.Project, Lease("bad-project", other, "{\"path\":\"Assets/Scripts/Player.cs\",\"kind\":\"file\",\"sha256\":\"" + hash + "\"}"));
            Shared.Hub.Execute("reconcile Assets/Scripts/Player.cs");

            // The test waits for the reconcile command's result, then checks that none of the
            // three bad leases got one.
            Shared.WaitForRequest(mark, "POST /hub/ide_reconciliation/result");
            Assert.Empty(Shared.Matching(mark, "POST /hub/ide_reconciliation/result", "bad-"));
        }

        [Fact]
        public void ClosingTheSolutionStopsTheStreamAndQuitUnhooksTheEvents()
        {
            using var session = new Session();
            session.Connect();
            // After close, a WriteFile sent by the hub must not reach the disk.
            session.Host.Execute("close");
            Shared.Hub.Execute("send [{\"type\":\"WriteFile\",\"path\":\"Assets/AfterClose.cs\",\"content\":\"x\"}]");
            Shared.Never(() => File.Exists(session.File("Assets/AfterClose.cs")), "a write after close");

            session.Host.Execute("quit");
            var mark = Shared.Mark();
            session.Host.Execute("open " + session.Player);
            // After quit, opening a document must cause no focus post for the whole wait of 1000
            // given to Never.
            Shared.Never(() => Shared.Matching(mark, "POST /context/focus").Any(), "a focus after quit", 1000);
        }

        [Fact]
        public void DurableReceiptWaitsForAnUnreachableHubThenA410DropsIt()
        {
            // Before any package loads, the store is seeded with one receipt from an earlier hub,
            // with fencing token 7, and the port file holds no number.
            Shared.ForgetHubPort();
            File.WriteAllText(Shared.PortFile, "not a port");
            Directory.CreateDirectory(Path.GetDirectoryName(Shared.OutboxFile));
            File.WriteAllText(Shared.OutboxFile, "{\"version\":1,\"records\":[{\"receipt_id\":\"vs_action_result_old\",\"endpoint\":\"/hub/action_result\","
                + "\"body_json\":\"{\\\"operation_id\\\":\\\"from-an-earlier-hub\\\",\\\"fencing_token\\\":7}\",\"created_utc\":\"2026-12-12T10:00:00Z\"}]}");
            var outbox = new DurableOutbox(Shared.OutboxFile);
            try
            {
                using var session = new Session();
                var mark = Shared.Mark();
                session.Host.Execute("open " + session.Player);
                // With no reachable hub, the record must stay in the outbox for the whole time
                // Never watches.
                Shared.Never(() => outbox.CountAsync(CancellationToken.None).Result == 0, "a flush without a hub");

                // Once the port file names the hub, the old receipt is posted; the hub rejects it
                // as the test's name says, and the record must then leave the outbox.
                File.WriteAllText(Shared.PortFile, Shared.Hub.Port.ToString());
                Shared.WaitForRequest(mark, "POST /hub/action_result", "from-an-earlier-hub");
                Shared.WaitFor(() => outbox.CountAsync(CancellationToken.None).Result == 0, "the rejected receipt to leave the outbox");
            }
            finally
            {
                File.WriteAllText(Shared.PortFile, Shared.Hub.Port.ToString());
            }
        }

        /// <summary>
        /// Builds an observe-phase lease with fencing token 9 whose expected_path_states array
        /// holds the given entries.
        /// </summary>
        private static string Lease(string operation, string project, string states)
        {
            return "{\"status\":\"lease\",\"protocol_version\":1,\"operation_id\":\"" + operation + "\",\"attempt_id\":\"a\",\"fencing_token\":9,\"generation\":\"g\","
                + "\"project_path\":\"" + project + "\",\"phase\":\"observe\",\"source_operation_id\":\"s\",\"source_attempt_id\":\"s\",\"source_fencing_token\":1,"
                + "\"expected_path_states\":[" + states + "],\"diagnostics_required\":false}";
        }

        /// <summary>
        /// A Unity project and AuraPackage loaded into a fresh stand-in IDE; quit at the end.
        /// </summary>
        private sealed class Session : IDisposable
        {
            public Session(string name = "Game")
            {
                Project = Shared.UnityProject(name);
                Host = Shared.LoadPackage();
            }

            public string Project { get; }

            public DevEnvHost Host { get; }

            public string Player => File("Assets/Scripts/Player.cs");

            public string File(string relative) => Path.Combine(Project, relative);

            /// <summary>
            /// Opens the player script and waits for the action stream and the lease poll of its project.
            /// </summary>
            public void Connect()
            {
                // The mark comes before the open, and both waits match the project path escaped as
                // in a query string.
                var mark = Shared.Mark();
                Host.Execute("open " + Player);
                Shared.WaitForRequest(mark, "GET /hub/actions/stream", Uri.EscapeDataString(Project));
                Shared.WaitForRequest(mark, "GET /hub/ide_reconciliation/poll", Uri.EscapeDataString(Project));
            }

            /// <summary>
            /// Sends a batch from the hub and returns the action result that comes back.
            /// </summary>
            public string Send(string actions)
            {
                // Returns the first action_result for this session's project posted after the
                // mark.
                var mark = Shared.Mark();
                Shared.Hub.Execute("send " + actions);
                return Shared.WaitForRequest(mark, "POST /hub/action_result", "\"project_path\":\"" + Project + "\"");
            }

            public void Dispose()
            {
                // Every test ends by quitting its host, also when an assertion has failed.
                Host.Execute("quit");
            }
        }
    }
}
