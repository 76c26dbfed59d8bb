// Stand-in of Visual Studio's host side: the console start that loads AuraPackage into the
// stand-in IDE and reads typed commands, one a line, from standard input.
namespace DevEnvStandIn
{
    using System;

    public static class Program
    {
        public static int Main()
        {
            var host = new DevEnvHost(Console.Out);
            host.LoadAsync().GetAwaiter().GetResult();
            Console.WriteLine("AuraPackage loaded");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!host.Execute(line))
                {
                    return 0;
                }
            }

            host.Execute("quit");
            return 0;
        }
    }
}
