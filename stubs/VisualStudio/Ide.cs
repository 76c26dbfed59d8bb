// Stand-in of Visual Studio: the small in-memory IDE behind the EnvDTE and Shell.Interop surface,
// with the calls its host (stubs/DevEnv) makes. Not Microsoft's code.
namespace VisualStudioStandIn
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using EnvDTE;
    using EnvDTE80;
    using Microsoft.VisualStudio.Shell.Interop;

    /// <summary>
    /// The IDE: solution, open documents, Error List, activity log, running document table and
    /// file-change service. Its calls run on the UI thread, where VS raises its events.
    /// </summary>
    public sealed class Ide : DTE2, SDTE, SVsActivityLog, IVsActivityLog, SVsRunningDocumentTable, IVsRunningDocumentTable, SVsFileChangeEx, IVsFileChangeEx
    {
        private const int SFalse = 1;

        public void OpenSolution(string path)
        {
            Solution.FullName = Path.GetFullPath(path);
            Events.SolutionEvents.RaiseOpened();
        }

        public void CloseSolution()
        {
            foreach (var document in OpenDocuments.ToArray())
            {
                document.Close(vsSaveChanges.vsSaveChangesNo);
            }

            Solution.FullName = "";
            Events.SolutionEvents.RaiseAfterClosing();
        }

        public void Open(string path)
        {
            ItemOperations.OpenFile(path);
        }

        public void MoveCaret(int line)
        {
            ActiveOrThrow().CaretLine = line;
        }

        /// <summary>
        /// Inserts text at the start of the caret line of the active document.
        /// </summary>
        public void Type(string text)
        {
            var document = ActiveOrThrow();
            var offset = 0;
            for (var line = 1; line < document.CaretLine; line++)
            {
                var next = document.Text.IndexOf('\n', offset);
                if (next < 0)
                {
                    offset = document.Text.Length;
                    break;
                }

                offset = next + 1;
            }

            document.Insert(offset, text);
        }

        public void Save()
        {
            ActiveOrThrow().Save();
        }

        public void AddErrorItem(vsBuildErrorLevel level, string file, int line, int column, string description)
        {
            ToolWindows.ErrorList.ErrorItems.Items.Add(new ErrorItem { ErrorLevel = level, FileName = file, Line = line, Column = column, Description = description });
        }

        public void Build()
        {
            Events.BuildEvents.Raise(vsBuildScope.vsBuildScopeSolution, vsBuildAction.vsBuildActionBuild);
        }

        public int LogEntry(uint actType, string pszSource, string pszDescription)
        {
            Console.Error.WriteLine("[activity log] " + (__ACTIVITYLOG_ENTRYTYPE)actType + " " + pszSource + ": " + pszDescription);
            return 0;
        }

        public int FindAndLockDocument(uint dwRDTLockType, string pszMkDocument, out IVsHierarchy ppHier, out uint pitemid, out IntPtr ppunkDocData, out uint pdwCookie)
        {
            ppHier = null;
            pitemid = 0;
            pdwCookie = 0;
            ppunkDocData = IntPtr.Zero;
            var document = FindOpen(pszMkDocument);
            if (document == null)
            {
                return SFalse;
            }

            pdwCookie = (uint)OpenDocuments.IndexOf(document) + 1;
            ppunkDocData = Marshal.GetIUnknownForObject(document.DocData);
            return 0;
        }

        /// <summary>
        /// Nothing watches files here, so there is no pending change notification to catch up on.
        /// </summary>
        public int SyncFile(string pszFilename)
        {
            return 0;
        }

        private Document ActiveOrThrow()
        {
            return ActiveDocument ?? throw new InvalidOperationException("No document is active.");
        }
    }

    /// <summary>
    /// A document's buffer as the running document table hands it out.
    /// </summary>
    [ComVisible(true)]
    public sealed class DocData : IVsPersistDocData
    {
        private const int FileNotFound = unchecked((int)0x80070002);
        private readonly Document _document;

        internal DocData(Document document)
        {
            _document = document;
        }

        public int IsDocDataDirty(out int pfDirty)
        {
            pfDirty = _document.Saved ? 0 : 1;
            return 0;
        }

        public int ReloadDocData(uint grfFlags)
        {
            if (!File.Exists(_document.FullName))
            {
                return FileNotFound;
            }

            _document.Text = File.ReadAllText(_document.FullName);
            _document.Saved = true;
            return 0;
        }
    }
}
