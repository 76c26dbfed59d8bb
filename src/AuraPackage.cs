namespace AuraVS
{
    using System;
    using System.Runtime.InteropServices;
    using System.Threading;
    using Microsoft.VisualStudio.Shell;
    using Task = System.Threading.Tasks.Task;

    /// <summary>
    /// This is the class that implements the package exposed by this assembly.
    ///
    /// The minimum requirement for a class to be considered a valid package for Visual Studio
    /// is to implement the IVsPackage interface and register itself with the shell.
    /// This package will implement the new async initialization API (AsyncPackage/InitializeAsync).
    /// This new API was introduced in Visual Studio 2015 Update 1.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = false, AllowsBackgroundLoading = true)]
    [Guid(PackageGuids.guidAuraPackageString)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideAutoLoad("{F1536EF8-92EC-443C-9ED7-FDADF150DA82}", PackageAutoLoadFlags.BackgroundLoad)]
    public sealed class AuraPackage : AsyncPackage
    {
        /// <summary>
        /// Aura's command handlers, created during initialization.
        /// </summary>
        private AuraCommands _commands;

        /// <summary>
        /// Initialization of the package; this method is executed off the UI thread.
        /// </summary>
        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            // Command setup runs here so it happens once per package load; the handlers are kept
            // so Dispose can release them later.
            _commands = await AuraCommands.InitializeAsync(this);
        }

        /// <summary>
        /// Disposal runs only for explicit disposal, and only once commands exist, so a package
        /// that failed before setting them up skips this step.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && _commands != null)
            {
                // Command-set disposal must run on the UI thread per the VS SDK.
                JoinableTaskFactory.Run(async () =>
                {
                    // Switching first keeps the command-set disposal on the main thread even when
                    // Dispose is called from a background thread.
                    await JoinableTaskFactory.SwitchToMainThreadAsync();
                    _commands.Dispose();
                });

                // Clearing the field makes a second Dispose call skip command disposal.
                _commands = null;
            }

            // The base class is disposed last, after the commands it hosts have been released.
            base.Dispose(disposing);
        }
    }
}
