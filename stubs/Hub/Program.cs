// Stand-in of the desktop hub service: its console start. Prints every request it receives and
// reads typed commands from standard input.
namespace AuraHubStandIn
{
    using System;

    public static class Program
    {
        public static int Main(string[] args)
        {
            var port = args.Length == 2 && args[0] == "--port" && int.TryParse(args[1], out var chosen) ? chosen : 0;
            using (var hub = new HubServer(Console.Out, port))
            {
                hub.Start();
                Console.WriteLine($"hub listening on http://127.0.0.1:{hub.Port}/");
                string line;
                while ((line = Console.ReadLine()) != null && hub.Execute(line))
                {
                }
            }

            return 0;
        }
    }
}
