// Stand-in of Visual Studio: the shell's package, threading and command types that src/ calls
// (Microsoft.VisualStudio.Shell), with the real SDK's names and member shapes. Not Microsoft's code.
namespace Microsoft.VisualStudio.Shell
{
    using System;
    using System.ComponentModel.Design;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.VisualStudio.Threading;
    using VisualStudioStandIn;
    using Task = System.Threading.Tasks.Task;

    public abstract class Package : IDisposable
    {
        /// <summary>
        /// The services of the last package that the host loaded, as VS's global service provider.
        /// </summary>
        private static IServiceProvider _globalProvider;

        public static object GetGlobalService(Type serviceType)
        {
            return _globalProvider?.GetService(serviceType);
        }

        internal static void SetGlobalProvider(IServiceProvider provider)
        {
            _globalProvider = provider;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public abstract class AsyncPackage : Package
    {
        private readonly CancellationTokenSource _disposal = new CancellationTokenSource();
        private IServiceProvider _site;

        public CancellationToken DisposalToken => _disposal.Token;

        public JoinableTaskFactory JoinableTaskFactory => ThreadHelper.JoinableTaskFactory;

        public Task<object> GetServiceAsync(Type serviceType)
        {
            return Task.FromResult(_site?.GetService(serviceType));
        }

        /// <summary>
        /// The host's load call: sites the package, then runs InitializeAsync off the UI thread, as
        /// VS's background loader does.
        /// </summary>
        public Task LoadAsync(IServiceProvider site)
        {
            _site = site;
            SetGlobalProvider(site);
            return Task.Run(() => InitializeAsync(DisposalToken, new Progress<ServiceProgressData>()));
        }

        protected virtual Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            return Task.CompletedTask;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _disposal.Cancel();
            }

            base.Dispose(disposing);
        }
    }

    public static class ThreadHelper
    {
        private const int RpcEWrongThread = unchecked((int)0x8001010E);

        public static JoinableTaskContext JoinableTaskContext => UIThread.Instance.Context;

        public static JoinableTaskFactory JoinableTaskFactory => UIThread.Instance.Context.Factory;

        public static void ThrowIfNotOnUIThread([CallerMemberName] string callerMemberName = "")
        {
            if (!JoinableTaskContext.IsOnMainThread)
            {
                throw new COMException(callerMemberName + " must be called on the UI thread.", RpcEWrongThread);
            }
        }
    }

    public class ServiceProgressData
    {
    }

    /// <summary>
    /// The stub adds nothing to MenuCommandService, whereas the real OleMenuCommandService also
    /// implements IOleCommandTarget to route OLE commands.
    /// </summary>
    public class OleMenuCommandService : MenuCommandService
    {
        public OleMenuCommandService(IServiceProvider serviceProvider) : base(serviceProvider)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PackageRegistrationAttribute : Attribute
    {
        public bool UseManagedResourcesOnly { get; set; }

        public bool AllowsBackgroundLoading { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ProvideMenuResourceAttribute : Attribute
    {
        /// <summary>
        /// This stub drops both arguments, while the real attribute keeps them as its ResourceID
        /// and Version properties.
        /// </summary>
        public ProvideMenuResourceAttribute(string resourceID, int version)
        {
        }
    }

    [Flags]
    public enum PackageAutoLoadFlags
    {
        None = 0,
        SkipWhenUIContextRulesActive = 1,
        BackgroundLoad = 2
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ProvideAutoLoadAttribute : Attribute
    {
        /// <summary>
        /// This stub drops both arguments, while the real attribute keeps them as its LoadGuid and
        /// Flags properties.
        /// </summary>
        public ProvideAutoLoadAttribute(string cmdUiContextGuid, PackageAutoLoadFlags flags)
        {
        }
    }
}

namespace Microsoft.VisualStudio
{
    using System.Runtime.InteropServices;

    public static class ErrorHandler
    {
        public static bool Succeeded(int hr)
        {
            return hr >= 0;
        }

        /// <summary>
        /// Every failing HRESULT becomes a plain COMException in this stub; the real ErrorHandler
        /// hands it to Marshal.ThrowExceptionForHR, which throws a mapped type such as
        /// OutOfMemoryException for E_OUTOFMEMORY.
        /// </summary>
        public static int ThrowOnFailure(int hr)
        {
            if (hr < 0)
            {
                throw new COMException("The Visual Studio call failed.", hr);
            }

            return hr;
        }
    }
}

namespace VisualStudioStandIn
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading;
    using Microsoft.VisualStudio.Threading;

    /// <summary>
    /// Stand-in of Visual Studio's UI thread: one thread running a message loop, whose
    /// SynchronizationContext queues posted work for it. ThreadHelper's JoinableTaskContext is
    /// created on it, so SwitchToMainThreadAsync lands here.
    /// </summary>
    public sealed class UIThread : SynchronizationContext
    {
        private static readonly Lazy<UIThread> Lazy = new Lazy<UIThread>(() => new UIThread());
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

        private UIThread()
        {
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                Context = new JoinableTaskContext(Thread.CurrentThread, this);
                ready.Set();
                foreach (var work in _queue.GetConsumingEnumerable())
                {
                    work();
                }
            })
            { IsBackground = true, Name = "UI thread" };
            thread.Start();
            ready.Wait();
        }

        public static UIThread Instance => Lazy.Value;

        public JoinableTaskContext Context { get; private set; }

        public override void Post(SendOrPostCallback d, object state)
        {
            _queue.Add(() => d(state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            Invoke(() => d(state));
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }

        /// <summary>
        /// Runs work on the UI thread and waits for it; an exception it throws comes back here.
        /// </summary>
        public void Invoke(Action work)
        {
            if (Context.IsOnMainThread)
            {
                work();
                return;
            }

            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                _queue.Add(() =>
                {
                    try { work(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                done.Wait();
            }

            if (error != null)
            {
                throw error;
            }
        }
    }
}
