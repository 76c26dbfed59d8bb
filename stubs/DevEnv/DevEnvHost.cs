// Stand-in of Visual Studio's host side: creates the real AuraPackage, registers the stand-in
// IDE's services, loads the package as VS's loader does, and runs typed commands on the UI thread.
namespace DevEnvStandIn
{
    using System;
    using System.ComponentModel.Design;
    using System.IO;
    using System.Threading.Tasks;
    using AuraVS;
    using EnvDTE;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using VisualStudioStandIn;

    public sealed class DevEnvHost
    {
        private const string Usage = "usage: solution PATH | open PATH | line N | type TEXT | save | error FILE LINE COLUMN MESSAGE | warning FILE LINE COLUMN MESSAGE | build | panel | close | quit";
        private readonly TextWriter _output;
        private readonly ServiceContainer _services = new ServiceContainer();
        private readonly OleMenuCommandService _commands;
        private readonly AuraPackage _package = new AuraPackage();

        public DevEnvHost(TextWriter output)
        {
            _output = output;
            _commands = new OleMenuCommandService(_services);
            _services.AddService(typeof(IMenuCommandService), _commands);
            _services.AddService(typeof(DTE), Ide);
            _services.AddService(typeof(SDTE), Ide);
            _services.AddService(typeof(SVsActivityLog), Ide);
            _services.AddService(typeof(SVsRunningDocumentTable), Ide);
            _services.AddService(typeof(SVsFileChangeEx), Ide);
        }

        public Ide Ide { get; } = new Ide();

        public Task LoadAsync()
        {
            return _package.LoadAsync(_services);
        }

        /// <summary>
        /// Runs one typed command on the UI thread; returns false once quit has disposed the package.
        /// </summary>
        public bool Execute(string line)
        {
            var words = (line ?? "").Trim().Split(new[] { ' ' }, 2);
            var argument = words.Length > 1 ? words[1].Trim() : "";
            var running = true;
            try
            {
                UIThread.Instance.Invoke(() => running = Run(words[0], argument));
            }
            catch (ArgumentException)
            {
                _output.WriteLine(Usage);
            }
            catch (Exception ex)
            {
                _output.WriteLine(words[0] + " failed: " + ex.Message);
            }

            return running;
        }

        private bool Run(string verb, string argument)
        {
            switch (verb)
            {
                case "solution" when argument.Length > 0:
                    Ide.OpenSolution(argument);
                    break;
                case "open" when argument.Length > 0:
                    Ide.Open(argument);
                    break;
                case "line" when int.TryParse(argument, out var line) && line > 0:
                    Ide.MoveCaret(line);
                    break;
                case "type" when argument.Length > 0:
                    Ide.Type(argument);
                    break;
                case "save":
                    Ide.Save();
                    break;
                case "error":
                case "warning":
                    var parts = argument.Split(new[] { ' ' }, 4);
                    if (parts.Length < 4 || !int.TryParse(parts[1], out var errorLine) || !int.TryParse(parts[2], out var column))
                    {
                        throw new ArgumentException(Usage);
                    }

                    var level = verb == "error" ? vsBuildErrorLevel.vsBuildErrorLevelHigh : vsBuildErrorLevel.vsBuildErrorLevelMedium;
                    Ide.AddErrorItem(level, parts[0], errorLine, column, parts[3]);
                    break;
                case "build":
                    Ide.Build();
                    break;
                case "panel":
                    var command = _commands.FindCommand(new CommandID(PackageGuids.guidAuraCommandSet, PackageIds.OpenPanelCommandId));
                    if (command == null)
                    {
                        throw new InvalidOperationException("the open-panel command is not registered");
                    }

                    command.Invoke();
                    break;
                case "close":
                    Ide.CloseSolution();
                    break;
                case "quit":
                    _package.Dispose();
                    return false;
                default:
                    throw new ArgumentException(Usage);
            }

            return true;
        }
    }
}
