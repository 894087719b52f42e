/*
 * Gives managed mirrors of the native structures that WinVerifyTrust reads for a file check, laid
 * out in sequence so the marshaler can copy them to unmanaged memory. The file-info struct carries
 * the path, a zero file handle and an optional subject GUID. It copies that GUID into its own
 * HGlobal block and frees it on Dispose. The data struct's constructor copies a file-info value
 * into a fresh HGlobal block at pFile and fills in the size, UI, revocation, union and provider
 * choices.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Valrolio
{
#pragma warning disable 1591

    /// <summary>
    /// CharSet.Unicode makes the LPTStr path marshal as a wide-character string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WINTRUST_FILE_INFO : IDisposable
    {
        public UInt32 cbStruct;

        [MarshalAs(UnmanagedType.LPTStr)]
        public string pcwszFilePath;

        public IntPtr hFile;

        public IntPtr pgKnownSubject;

        // Constructor 
        public WINTRUST_FILE_INFO(string fileName, Guid subject) : this()
        {
            // Filled with the marshaled size, as the native structure expects.
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            pcwszFilePath = fileName;

            if (subject != Guid.Empty)
            {
                pgKnownSubject = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
                Marshal.StructureToPtr(subject, pgKnownSubject, true);
            }
            else
            {
                pgKnownSubject = IntPtr.Zero;
            }
            hFile = IntPtr.Zero;
        }

        // Destructor(ish)
        // https://msdn.microsoft.com/en-us/library/system.idisposable(v=vs.110).aspx
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Frees only the subject GUID. Copies of this struct share that pointer, so only one copy
        /// should be disposed.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (pgKnownSubject != IntPtr.Zero)
            {
                Marshal.DestroyStructure(pgKnownSubject, typeof(Guid));
                Marshal.FreeHGlobal(pgKnownSubject);
            }
        }
    };

    /// <summary>
    /// The native WINTRUST_DATA layout up to dwUIContext. The file information is copied into
    /// unmanaged memory that pFile points to.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct WINTRUST_DATA
    {
        public UInt32 cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public UiChoice dwUIChoice;
        public RevocationCheckFlags fdwRevocationChecks;
        public UnionChoice dwUnionChoice;
        public IntPtr pFile;
        public StateAction dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public TrustProviderFlags dwProvFlags;
        public UIContext dwUIContext;

        public WINTRUST_DATA(WINTRUST_FILE_INFO fileInfo) : this()
        {
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
            dwUIChoice = UiChoice.NoUI;
            fdwRevocationChecks = RevocationCheckFlags.None;
            dwUnionChoice = UnionChoice.File;
            pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            // fDeleteOld is false because the block was just allocated and holds nothing to
            // release.
            Marshal.StructureToPtr(fileInfo, pFile, false);
            dwStateAction = StateAction.Ignore;
            dwProvFlags = TrustProviderFlags.RevocationCheckNone;
            dwUIContext = UIContext.Execute;
        }
    }
}
