/*
 * Two xUnit tests check AuraHubClient. The first checks how ResolveProjectPath picks a Unity,
 * Godot or Unreal project root from the active file, with a solution path as fallback. The second
 * checks that hub discovery through the port file refuses an out-of-range port and a service that
 * reports itself as not healthy. Both tests build throwaway folders under Shared.Root and use
 * Shared's single in-process hub. The discovery test rewrites the shared port file and clears the
 * cached port, then restores both so later tests reach the real hub.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace AuraVS.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ProjectRootIsTheNearestUnityGodotOrUnrealFolderAndTheActiveFileWins()
        {
            var unity = Shared.UnityProject();
            // Each root gets its own GUID parent, so no engine marker sits in an ancestor of
            // another root.
            var godot = Path.Combine(Shared.Root, Guid.NewGuid().ToString("N"), "Godot");
            var unreal = Path.Combine(Shared.Root, Guid.NewGuid().ToString("N"), "Unreal");
            Directory.CreateDirectory(Path.Combine(godot, "scenes"));
            File.WriteAllText(Path.Combine(godot, "project.godot"), "");
            Directory.CreateDirectory(Path.Combine(unreal, "Source", "Game"));
            File.WriteAllText(Path.Combine(unreal, "Shooter.uproject"), "{}");
            // ProjectSettings without Assets is not a Unity root, so the walk goes on upwards.
            Directory.CreateDirectory(Path.Combine(unity, "Packages", "ProjectSettings"));
            File.WriteAllText(Path.Combine(unity, "Packages", "ProjectSettings", "ProjectVersion.txt"), "");

            // The inner ProjectSettings folder lacks Assets, so the walk continues past it to the
            // real Unity root.
            Assert.Equal(unity, AuraHubClient.ResolveProjectPath(Path.Combine(unity, "Packages", "ProjectSettings", "ProjectVersion.txt"), ""));
            Assert.Equal(godot, AuraHubClient.ResolveProjectPath(Path.Combine(godot, "scenes", "main.gd"), ""));
            Assert.Equal(unreal, AuraHubClient.ResolveProjectPath(Path.Combine(unreal, "Source", "Game", "Hero.cpp"), ""));
            // The active file's Godot root takes precedence over the Unity root found from the
            // solution.
            Assert.Equal(godot, AuraHubClient.ResolveProjectPath(Path.Combine(godot, "scenes", "main.gd"), Path.Combine(unity, "Game.sln")));
            // loose.cs has no marker above it, so the solution's folder supplies the root.
            Assert.Equal(unity, AuraHubClient.ResolveProjectPath(Path.Combine(Shared.Root, "loose.cs"), Path.Combine(unity, "Game.sln")));
            Assert.Equal("", AuraHubClient.ResolveProjectPath(Path.Combine(Shared.Root, "loose.cs"), ""));
        }

        [Fact]
        public async Task HubDiscoveryRefusesAPortFileWithoutAPortAndAServiceThatIsNotHealthy()
        {
            var listener = new HttpListener();
            // Binding to port 0 lets the OS choose a free loopback port, and stopping the probe
            // releases it for the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Answers exactly one request with status "starting", which discovery must reject as
            // not healthy.
            _ = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                var body = Encoding.UTF8.GetBytes("{\"status\":\"starting\",\"version\":\"1.0\"}");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
            try
            {
                Shared.ForgetHubPort();
                // 70000 exceeds the TCP maximum of 65535, so discovery must fail without reaching
                // any service.
                File.WriteAllText(Shared.PortFile, "70000");
                await Assert.ThrowsAsync<InvalidOperationException>(AuraHubClient.OpenPanelAsync);

                File.WriteAllText(Shared.PortFile, port.ToString());
                var error = await Assert.ThrowsAsync<InvalidOperationException>(AuraHubClient.OpenPanelAsync);
                Assert.Contains("discovered local service", error.Message);
            }
            finally
            {
                // Restores the real hub's port and drops the cache so later tests rediscover it.
                listener.Close();
                File.WriteAllText(Shared.PortFile, Shared.Hub.Port.ToString());
                Shared.ForgetHubPort();
            }
        }
    }
}
