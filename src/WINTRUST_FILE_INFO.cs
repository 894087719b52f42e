using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Valrolio
{
#pragma warning disable 1591

    /// <summary>
    /// Field order and the Unicode charset must match the native structure, or marshaling hands
    /// WinVerifyTrust a corrupt layout.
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
            // cbStruct carries the marshaled size, which the native side reads to tell the
            // structure's version.
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            pcwszFilePath = fileName;

            // Unmanaged memory is allocated only for a non-empty subject GUID and is freed in
            // Dispose.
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

        private void Dispose(bool disposing)
        {
            if (pgKnownSubject != IntPtr.Zero)
            {
                Marshal.DestroyStructure(pgKnownSubject, typeof(Guid));
                Marshal.FreeHGlobal(pgKnownSubject);
            }
        }
    };
}
