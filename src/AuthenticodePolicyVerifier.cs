/*
 * Asks the Windows WinVerifyTrust function, with the generic verify action, whether a file's
 * Authenticode signature is trusted. The private helper copies the action GUID and a WINTRUST_DATA
 * that points at the file info into HGlobal blocks owned by UnmanagedPointer wrappers. It makes
 * the call with a zero window handle and frees the blocks when the using statements end. IsValid
 * turns the raw code into a bool and logs failures.
 */
using System;
using System.Runtime.InteropServices;

namespace Valrolio
{
    class AuthenticodePolicyVerifier : IAuthenticodePolicyVerifier
    {
        internal static class NativeMethods
        {
            [DllImport("Wintrust.dll", EntryPoint = "WinVerifyTrust")]
            internal static extern Int32 WinVerifyTrust(IntPtr hWnd, IntPtr pgActionID, IntPtr pWinTrustData);
        }

        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid(
            0x00AAC56B,
            0xCD44,
            0x11d0, 0x8C, 0xC2, 0x00, 0xC0, 0x4F, 0xC2, 0x95, 0xEE);

        private static Int32 WinVerifyTrust(String fileName)
        {
            Int32 result = 0;
            using (WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO(fileName, Guid.Empty))
            using (UnmanagedPointer guidPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid))), AllocMethod.HGlobal))
            using (UnmanagedPointer wvtDataPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA))), AllocMethod.HGlobal))
            {
                WINTRUST_DATA wvtData = new WINTRUST_DATA(fileInfo);

                IntPtr pGuid = guidPtr;
                IntPtr pWvtData = wvtDataPtr;

                Marshal.StructureToPtr(WINTRUST_ACTION_GENERIC_VERIFY_V2, pGuid, true);
                // Both blocks must be filled before the call, because the native function reads
                // them only through these pointers.
                Marshal.StructureToPtr(wvtData, pWvtData, true);

                // call the native WinVerifyTrust API function.
                result = NativeMethods.WinVerifyTrust(IntPtr.Zero, pGuid, pWvtData);
            }
            return result;


        }

#pragma warning disable 1591
        public bool IsValid(String fileName)
        {
            // Only a result of zero counts as valid. Any other code is treated as a failure, and
            // the code itself is not logged.
            var valid = (WinVerifyTrust(fileName) == 0);
            if (!valid)
            {
                Log.Error("Error: Verification with Authenticode Policy Provider failed.");
            }
            return valid;
        }
#pragma warning restore 1591
    }
}
