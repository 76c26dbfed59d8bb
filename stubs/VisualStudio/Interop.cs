// Stand-in of Visual Studio: the Shell.Interop service types that src/ asks for, with the real
// SDK's names and member shapes. The in-memory IDE (Ide.cs) implements them. Not Microsoft's code.
namespace Microsoft.VisualStudio.Shell.Interop
{
    using System;

    public interface SVsActivityLog
    {
    }

    public enum __ACTIVITYLOG_ENTRYTYPE
    {
        ALE_ERROR = 1,
        ALE_WARNING = 2,
        ALE_INFORMATION = 3
    }

    public interface IVsActivityLog
    {
        int LogEntry(uint actType, string pszSource, string pszDescription);
    }

    public interface SVsRunningDocumentTable
    {
    }

    public interface IVsHierarchy
    {
    }

    public interface IVsRunningDocumentTable
    {
        int FindAndLockDocument(uint dwRDTLockType, string pszMkDocument, out IVsHierarchy ppHier, out uint pitemid, out IntPtr ppunkDocData, out uint pdwCookie);
    }

    public interface SVsFileChangeEx
    {
    }

    public interface IVsFileChangeEx
    {
        int SyncFile(string pszFilename);
    }

    public interface IVsPersistDocData
    {
        int IsDocDataDirty(out int pfDirty);

        int ReloadDocData(uint grfFlags);
    }

    public interface SDTE
    {
    }
}
