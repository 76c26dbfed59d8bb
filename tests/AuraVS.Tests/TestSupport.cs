using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using AuraHubStandIn;
using AuraVS;
using DevEnvStandIn;
using Xunit;

// AuraHubClient is static, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AuraVS.Tests
{
    /// <summary>
    /// One in-process hub for the whole run, in a temporary ApplicationData and
    /// LocalApplicationData that are set before anything touches AuraHubClient.
    /// </summary>
    internal static class Shared
    {
        private static readonly StringWriter HubLog = new StringWriter();
        /// <summary>
        /// The synchronized writer locks itself for each write, so reads take the same lock.
        /// </summary>
        private static readonly TextWriter HubOutput = TextWriter.Synchronized(HubLog);

        static Shared()
        {
            Root = Path.Combine(Path.GetTempPath(), "auravs-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Hub = new HubServer(HubOutput);
            Hub.Start();
        }

        public static string Root { get; }

        public static HubServer Hub { get; }

        public static string PortFile => Path.Combine(Root, "config", "AuraAI", "port.txt");

        public static string OutboxFile => Path.Combine(Root, "data", "Microsoft", "VisualStudio", "Syrolor", "durable-outbox-v1.json");

        /// <summary>
        /// The request lines the hub printed, JSON slashes unescaped.
        /// </summary>
        public static string[] Requests()
        {
            lock (HubOutput)
            {
                return HubLog.ToString().Replace("\\/", "/").Split('\n');
            }
        }

        /// <summary>
        /// The index the hub's next request line will have.
        /// </summary>
        public static int Mark() => Requests().Length - 1;

        public static string WaitForRequest(int mark, string start, params string[] containing)
        {
            string found = null;
            WaitFor(() => (found = Matching(mark, start, containing).FirstOrDefault()) != null, start + " " + string.Join(" ", containing));
            return found;
        }

        public static string[] Matching(int mark, string start, params string[] containing)
        {
            return Requests().Skip(mark).Where(line => line.StartsWith(start) && containing.All(line.Contains)).ToArray();
        }

        /// <summary>
        /// Asserts that something does not happen within a short window.
        /// </summary>
        public static void Never(Func<bool> condition, string what, int windowMs = 2000)
        {
            Assert.Throws<TimeoutException>(() => WaitFor(condition, what, windowMs));
        }

        public static void WaitFor(Func<bool> condition, string what, int timeoutMs = 20000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException("Timed out waiting for " + what);
                }

                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Makes a Unity project folder (ProjectSettings/ProjectVersion.txt and Assets) with one script.
        /// </summary>
        public static string UnityProject(string name = "Game")
        {
            var project = Path.Combine(Root, Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(Path.Combine(project, "Assets", "Scripts"));
            Directory.CreateDirectory(Path.Combine(project, "ProjectSettings"));
            File.WriteAllText(Path.Combine(project, "ProjectSettings", "ProjectVersion.txt"), "m_EditorVersion: 2022.3.0f1\n");
            File.WriteAllText(Path.Combine(project, "Assets", "Scripts", "Player.cs"), "class Player\n{\n}\n");
            return project;
        }

        /// <summary>
        /// Loads AuraPackage into a new stand-in IDE, as stubs/DevEnv does.
        /// </summary>
        public static DevEnvHost LoadPackage()
        {
            var host = new DevEnvHost(TextWriter.Null);
            Assert.True(host.LoadAsync().Wait(20000));
            return host;
        }

        /// <summary>
        /// Makes AuraHubClient rediscover the hub from the port file on its next call.
        /// </summary>
        public static void ForgetHubPort()
        {
            typeof(AuraHubClient).GetField("_cachedPort", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }
    }
}
