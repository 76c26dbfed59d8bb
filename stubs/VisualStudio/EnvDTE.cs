// Stand-in of Visual Studio: the EnvDTE and EnvDTE80 automation model that src/ calls, with the
// real SDK's names and member shapes, over the in-memory IDE's documents. Not Microsoft's code.
namespace EnvDTE
{
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    public delegate void _dispWindowEvents_WindowActivatedEventHandler(Window GotFocus, Window LostFocus);

    public delegate void _dispSolutionEvents_OpenedEventHandler();

    public delegate void _dispSolutionEvents_AfterClosingEventHandler();

    public delegate void _dispBuildEvents_OnBuildDoneEventHandler(vsBuildScope Scope, vsBuildAction Action);

    public delegate void _dispDocumentEvents_DocumentSavedEventHandler(Document Document);

    public delegate void _dispTextEditorEvents_LineChangedEventHandler(TextPoint StartPoint, TextPoint EndPoint, int Hint);

    public enum vsBuildScope
    {
        vsBuildScopeSolution = 1,
        vsBuildScopeBatch = 2,
        vsBuildScopeProject = 3
    }

    public enum vsBuildAction
    {
        vsBuildActionBuild = 1,
        vsBuildActionRebuildAll = 2,
        vsBuildActionClean = 3,
        vsBuildActionDeploy = 4
    }

    public enum vsBuildErrorLevel
    {
        vsBuildErrorLevelLow = 0,
        vsBuildErrorLevelMedium = 1,
        vsBuildErrorLevelHigh = 2
    }

    public enum vsSaveChanges
    {
        vsSaveChangesYes = 1,
        vsSaveChangesNo = 2,
        vsSaveChangesPrompt = 3
    }

    public enum vsSaveStatus
    {
        vsSaveSucceeded = 1,
        vsSaveCancelled = 2
    }

    public static class Constants
    {
        public const string vsViewKindPrimary = "{00000000-0000-0000-0000-000000000000}";
    }

    public class WindowEvents
    {
        public event _dispWindowEvents_WindowActivatedEventHandler WindowActivated;

        internal void Raise(Window gotFocus, Window lostFocus) => WindowActivated?.Invoke(gotFocus, lostFocus);
    }

    public class SolutionEvents
    {
        public event _dispSolutionEvents_OpenedEventHandler Opened;

        public event _dispSolutionEvents_AfterClosingEventHandler AfterClosing;

        internal void RaiseOpened() => Opened?.Invoke();

        internal void RaiseAfterClosing() => AfterClosing?.Invoke();
    }

    public class BuildEvents
    {
        public event _dispBuildEvents_OnBuildDoneEventHandler OnBuildDone;

        internal void Raise(vsBuildScope scope, vsBuildAction action) => OnBuildDone?.Invoke(scope, action);
    }

    public class DocumentEvents
    {
        public event _dispDocumentEvents_DocumentSavedEventHandler DocumentSaved;

        internal void Raise(Document document) => DocumentSaved?.Invoke(document);
    }

    public class TextEditorEvents
    {
        public event _dispTextEditorEvents_LineChangedEventHandler LineChanged;

        internal void Raise(TextPoint start, TextPoint end, int hint) => LineChanged?.Invoke(start, end, hint);
    }

    public class Events
    {
        public WindowEvents WindowEvents { get; } = new WindowEvents();

        public SolutionEvents SolutionEvents { get; } = new SolutionEvents();

        public BuildEvents BuildEvents { get; } = new BuildEvents();

        public DocumentEvents DocumentEvents { get; } = new DocumentEvents();

        public TextEditorEvents TextEditorEvents { get; } = new TextEditorEvents();
    }

    public class DTE
    {
        internal readonly List<Document> OpenDocuments = new List<Document>();

        public Events Events { get; } = new Events();

        public Documents Documents => new Documents(OpenDocuments);

        public Document ActiveDocument { get; internal set; }

        public Solution Solution { get; } = new Solution();

        public ItemOperations ItemOperations => new ItemOperations(this);

        /// <summary>
        /// Opens the file into a text buffer, or finds it open, makes it active and raises
        /// WindowActivated.
        /// </summary>
        internal Window Activate(string path)
        {
            var document = FindOpen(path);
            if (document == null)
            {
                document = new Document(this, Path.GetFullPath(path));
                OpenDocuments.Add(document);
            }

            var lost = ActiveDocument == null ? null : new Window(ActiveDocument);
            ActiveDocument = document;
            var window = new Window(document);
            Events.WindowEvents.Raise(window, lost);
            return window;
        }

        /// <summary>
        /// The open document of a path, compared in full and without regard to case; null when none.
        /// </summary>
        internal Document FindOpen(string path)
        {
            var fullPath = Path.GetFullPath(path);
            return OpenDocuments.Find(item => string.Equals(item.FullName, fullPath, System.StringComparison.OrdinalIgnoreCase));
        }

        internal void Remove(Document document)
        {
            OpenDocuments.Remove(document);
            if (ActiveDocument == document)
            {
                ActiveDocument = OpenDocuments.Count == 0 ? null : OpenDocuments[OpenDocuments.Count - 1];
            }
        }
    }

    public class Solution
    {
        public string FullName { get; internal set; } = "";
    }

    public class ItemOperations
    {
        private readonly DTE _dte;

        internal ItemOperations(DTE dte)
        {
            _dte = dte;
        }

        /// <summary>
        /// ViewKind is ignored in this stub, and the file is only read in and made the active
        /// document, whereas in Visual Studio ViewKind chooses the kind of view the file opens in.
        /// </summary>
        public Window OpenFile(string FileName, string ViewKind = Constants.vsViewKindPrimary)
        {
            return _dte.Activate(FileName);
        }
    }

    public class Window
    {
        internal Window(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }

    public class Documents : IEnumerable
    {
        private readonly List<Document> _snapshot;

        internal Documents(List<Document> documents)
        {
            _snapshot = new List<Document>(documents);
        }

        public IEnumerator GetEnumerator() => _snapshot.GetEnumerator();
    }

    /// <summary>
    /// A document is a file read into a text buffer: edits make it unsaved, Save writes it back.
    /// </summary>
    public class Document
    {
        private readonly DTE _dte;

        internal Document(DTE dte, string fullName)
        {
            _dte = dte;
            FullName = fullName;
            Text = File.ReadAllText(fullName);
            DocData = new VisualStudioStandIn.DocData(this);
        }

        internal string Text { get; set; }

        internal int CaretLine { get; set; } = 1;

        internal VisualStudioStandIn.DocData DocData { get; }

        public string FullName { get; }

        public bool Saved { get; internal set; } = true;

        public object Selection => new TextSelection(this);

        public object Object(string ModelKind = "")
        {
            return ModelKind == "TextDocument" ? new TextDocument(this) : null;
        }

        /// <summary>
        /// FileName is ignored in this stub, which always writes back to FullName, whereas in
        /// Visual Studio a given FileName is the name the document is saved under.
        /// </summary>
        public vsSaveStatus Save(string FileName = "")
        {
            File.WriteAllText(FullName, Text, new UTF8Encoding(false));
            Saved = true;
            _dte.Events.DocumentEvents.Raise(this);
            return vsSaveStatus.vsSaveSucceeded;
        }

        /// <summary>
        /// With vsSaveChangesPrompt, the default, Visual Studio asks the user whether to save; this
        /// stub neither asks nor saves, so, as with vsSaveChangesNo, unsaved edits in Text are
        /// dropped.
        /// </summary>
        public void Close(vsSaveChanges Save = vsSaveChanges.vsSaveChangesPrompt)
        {
            if (Save == vsSaveChanges.vsSaveChangesYes)
            {
                this.Save();
            }

            _dte.Remove(this);
        }

        /// <summary>
        /// Inserts text at a zero-based index of Text and raises LineChanged.
        /// </summary>
        internal void Insert(int offset, string text)
        {
            Text = Text.Insert(offset, text);
            Saved = false;
            // The Hint argument is always 0 in this stub, while Visual Studio passes vsTextChanged
            // flags that tell what kind of change was made.
            _dte.Events.TextEditorEvents.Raise(new TextPoint(this, OffsetOf(offset)), new TextPoint(this, OffsetOf(offset + text.Length)), 0);
        }

        /// <summary>
        /// The zero-based index in Text of a one-based EnvDTE offset, which counts each line break,
        /// CR LF too, as one character.
        /// </summary>
        internal int IndexOf(int absoluteCharOffset)
        {
            var index = 0;
            for (var offset = 1; offset < absoluteCharOffset && index < Text.Length; offset++)
            {
                index += Text[index] == '\r' && index + 1 < Text.Length && Text[index + 1] == '\n' ? 2 : 1;
            }

            return index;
        }

        /// <summary>
        /// The one-based EnvDTE offset of a zero-based index in Text.
        /// </summary>
        internal int OffsetOf(int index) => Text.Substring(0, index).Replace("\r\n", "\n").Length + 1;
    }

    public class TextSelection
    {
        private readonly Document _document;

        internal TextSelection(Document document)
        {
            _document = document;
        }

        public int CurrentLine => _document.CaretLine;
    }

    public class TextDocument
    {
        private readonly Document _document;

        internal TextDocument(Document document)
        {
            _document = document;
        }

        public TextPoint StartPoint => new TextPoint(_document, 1);

        public TextPoint EndPoint => new TextPoint(_document, _document.OffsetOf(_document.Text.Length));
    }

    /// <summary>
    /// A position in a document as a one-based character offset, as in EnvDTE: each line break,
    /// CR LF too, counts as one character.
    /// </summary>
    public class TextPoint
    {
        internal TextPoint(Document document, int absoluteCharOffset)
        {
            Document = document;
            AbsoluteCharOffset = absoluteCharOffset;
        }

        internal Document Document { get; }

        internal int AbsoluteCharOffset { get; set; }

        public EditPoint CreateEditPoint() => new EditPoint(Document, AbsoluteCharOffset);
    }

    public class EditPoint : TextPoint
    {
        internal EditPoint(Document document, int absoluteCharOffset) : base(document, absoluteCharOffset)
        {
        }

        public string GetText(object PointOrCount)
        {
            var end = PointOrCount is TextPoint point ? point.AbsoluteCharOffset : AbsoluteCharOffset + (int)PointOrCount;
            var from = Document.IndexOf(System.Math.Min(AbsoluteCharOffset, end));
            return Document.Text.Substring(from, Document.IndexOf(System.Math.Max(AbsoluteCharOffset, end)) - from);
        }

        public void MoveToAbsoluteOffset(int Offset)
        {
            if (Offset < 1 || Offset > Document.OffsetOf(Document.Text.Length))
            {
                throw new System.ArgumentException("The offset is outside the document.", nameof(Offset));
            }

            AbsoluteCharOffset = Offset;
        }

        public void Insert(string Text)
        {
            var index = Document.IndexOf(AbsoluteCharOffset);
            Document.Insert(index, Text);
            AbsoluteCharOffset = Document.OffsetOf(index + Text.Length);
        }
    }
}

namespace EnvDTE80
{
    using System.Collections.Generic;
    using EnvDTE;

    public class DTE2 : DTE
    {
        public ToolWindows ToolWindows { get; } = new ToolWindows();
    }

    public class ToolWindows
    {
        public ErrorList ErrorList { get; } = new ErrorList();
    }

    public class ErrorList
    {
        public ErrorItems ErrorItems { get; } = new ErrorItems();
    }

    public class ErrorItems
    {
        internal readonly List<ErrorItem> Items = new List<ErrorItem>();

        public int Count => Items.Count;

        /// <summary>
        /// One-based, as in EnvDTE.
        /// </summary>
        public ErrorItem Item(object index) => Items[(int)index - 1];
    }

    public class ErrorItem
    {
        public vsBuildErrorLevel ErrorLevel { get; internal set; }

        public string FileName { get; internal set; }

        public int Line { get; internal set; }

        public int Column { get; internal set; }

        public string Description { get; internal set; }
    }
}
