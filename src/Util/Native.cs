using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace DriveSpacer.Util;

/// <summary>The Windows calls the app makes directly.</summary>
public static class Native
{
    // ---- kernel32: a file's identity ----

    [StructLayout(LayoutKind.Sequential)]
    public struct BY_HANDLE_FILE_INFORMATION
    {
        public uint dwFileAttributes;
        public FILETIME ftCreationTime;
        public FILETIME ftLastAccessTime;
        public FILETIME ftLastWriteTime;
        public uint VolumeSerialNumber;
        public uint nFileSizeHigh;
        public uint nFileSizeLow;
        public uint nNumberOfLinks;
        /// <summary>
        /// VolumeSerialNumber together with both FileIndex halves identifies a file, so hard links
        /// to one file compare equal. Fields must stay in the native order.
        /// </summary>
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetFileInformationByHandle(SafeFileHandle hFile, out BY_HANDLE_FILE_INFORMATION lpFileInformation);

    // ---- shell32: the Recycle Bin ----

    public const uint FO_DELETE = 3;

    /// <summary>
    /// Unicode CharSet marshals every string field as a UTF-16 pointer, as the wide SHFileOperation
    /// expects. pFrom is a list that ends with an extra null, so a caller appends "\0" to the path;
    /// the marshaller adds only one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        /// <summary>
        /// This is a 4-byte Win32 BOOL; a 1-byte bool would shift hNameMappings and the title.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

    public const uint SHERB_NOCONFIRMATION = 1;
    public const uint SHERB_NOPROGRESSUI = 2;
    public const uint SHERB_NOSOUND = 4;

    [StructLayout(LayoutKind.Sequential)]
    public struct SHQUERYRBINFO
    {
        /// <summary>
        /// The caller must set this to the struct's marshalled size before SHQueryRecycleBin.
        /// </summary>
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern int SHQueryRecycleBin(string? pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern int SHEmptyRecycleBin(IntPtr hwnd, string? pszRootPath, uint dwFlags);

    // ---- shell32: known folders ----

    private static readonly Guid FolderIdDownloads = new("374DE290-123F-4565-9164-39C4925E467B");

    /// <summary>
    /// LPStruct passes the Guid by pointer, as the REFKNOWNFOLDERID parameter needs.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags,
        IntPtr hToken, [MarshalAs(UnmanagedType.LPWStr)] out string ppszPath);

    /// <summary>
    /// The user's Downloads folder, which may have been moved. When Windows can't say, the
    /// profile's Downloads folder, so a caller's static initialiser never throws.
    /// </summary>
    public static string DownloadsFolder()
    {
        // Off Windows there is no shell32, and the call throws instead of returning an error code;
        // the catch turns that into the fallback below.
        try
        {
            // SHGetKnownFolderPath returns an HRESULT, so any non-negative value is success. The
            // LPWStr out marshalling copies the shell-allocated string and frees the native
            // buffer.
            if (SHGetKnownFolderPath(FolderIdDownloads, 0, IntPtr.Zero, out var path) >= 0) return path;
        }
        catch { /* no shell32 */ }
        // This fallback path may not exist. Callers get a path, not a guarantee.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }
}
