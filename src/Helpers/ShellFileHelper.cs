/*
 * Deletes files and folders either into the Recycle Bin, through the Windows shell, or
 * permanently through File and Directory. Also reads and empties the Recycle Bin. Failures come
 * back as results, never as exceptions.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace WinFixCleanPortable.Helpers;

public static class ShellFileHelper
{
    private const uint FO_DELETE = 0x0003;
    private const ushort FOF_SILENT = 0x0004;
    private const ushort FOF_NOCONFIRMATION = 0x0010;
    private const ushort FOF_ALLOWUNDO = 0x0040;
    private const ushort FOF_NOERRORUI = 0x0400;
    private const ushort FOF_WANTNUKEWARNING = 0x4000;
    private const uint SHERB_NOCONFIRMATION = 0x1, SHERB_NOPROGRESSUI = 0x2, SHERB_NOSOUND = 0x4;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string? lpszProgressTitle;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? rootPath, ref SHQUERYRBINFO info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string? rootPath, uint flags);

    public static (bool Success, string? Error) DeleteFile(string path, bool sendToRecycleBin)
    {
        if (!File.Exists(path)) return (false, "File not found.");
        if (sendToRecycleBin) return Recycle(path);
        try
        {
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
            return (true, null);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    public static (bool Success, string? Error) DeleteDirectoryOrFile(string path, bool sendToRecycleBin)
    {
        if (File.Exists(path)) return DeleteFile(path, sendToRecycleBin);
        if (!Directory.Exists(path)) return (false, "Path not found.");
        if (sendToRecycleBin) return Recycle(path);
        try
        {
            Directory.Delete(path, recursive: true);
            return (true, null);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>Size in bytes and item count across all drives; (0, 0) when the shell call fails.</summary>
    public static (long Bytes, long Count) QueryRecycleBin()
    {
        try
        {
            var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
            return SHQueryRecycleBin(null, ref info) == 0 ? (info.i64Size, info.i64NumItems) : (0, 0);
        }
        catch { return (0, 0); }
    }

    public static bool EmptyRecycleBin()
    {
        try { return SHEmptyRecycleBin(IntPtr.Zero, null, SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND) == 0; }
        catch { return false; }
    }

    private static (bool Success, string? Error) Recycle(string path)
    {
        try
        {
            var op = new SHFILEOPSTRUCT
            {
                wFunc = FO_DELETE,
                // The shell takes a list of paths ended by an extra NUL.
                pFrom = Path.GetFullPath(path) + "\0\0",
                // An item that cannot be recycled (a drive without a Recycle Bin, or too large) is
                // deleted for good only after the shell's warning is answered Yes.
                fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI | FOF_WANTNUKEWARNING
            };
            int code = SHFileOperation(ref op);
            if (code != 0) return (false, $"Shell delete failed (code 0x{code:X}).");
            return op.fAnyOperationsAborted ? (false, "Delete was cancelled.") : (true, null);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }
}
