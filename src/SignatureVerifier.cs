using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

using Valrolio;

namespace Valrolio
{
    // This class verifies if a file has a valid Valrolio signature
    class SignatureVerifier : ISignatureVerifier
    {
        private static readonly TimeSpan urlTimeOut = new TimeSpan(0, 1, 0);

        // The certificate subject has two parts: the common name and the organization/region part.
        // The two parts are checked separately to deal with changes in the region (subject to further changes).

        private static readonly string certificateSubjectPrefix = "CN=Valrolio Corporation";
        private static readonly string certificateSubjectPostfix = "O=Valrolio Corporation, L=Exampleville, S=Example Province, C=CA";

        // WINTRUST_ACTION_GENERIC_VERIFY_V2 (Authenticode policy provider).
        private static readonly Guid genericVerifyAction = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, IntPtr pWVTData);

        // This method checks that the signature embedded in the file matches the file content.
        private static bool IsFileSignatureIntact(string filePath)
        {
            int p = IntPtr.Size;
            // Pointer-sized slots: 16 bytes on 32-bit, 32 on 64-bit; the memory is zeroed first so
            // unused fields stay empty.
            int fileInfoSize = 4 * p;      // WINTRUST_FILE_INFO
            // Offsets below assume this layout: three pointers, then two 32-bit ints starting at
            // 3*p, then the union pointer at 4*p+8.
            int trustDataSize = 8 * p + 16; // WINTRUST_DATA up to dwUIContext
            IntPtr path = Marshal.StringToHGlobalUni(filePath);
            IntPtr fileInfo = Marshal.AllocHGlobal(fileInfoSize);
            IntPtr trustData = Marshal.AllocHGlobal(trustDataSize);
            try
            {
                for (int i = 0; i < fileInfoSize; i++) Marshal.WriteByte(fileInfo, i, 0);
                for (int i = 0; i < trustDataSize; i++) Marshal.WriteByte(trustData, i, 0);
                Marshal.WriteInt32(fileInfo, 0, fileInfoSize);
                Marshal.WriteIntPtr(fileInfo, p, path);
                Marshal.WriteInt32(trustData, 0, trustDataSize);
                Marshal.WriteInt32(trustData, 3 * p, 2);     // WTD_UI_NONE
                Marshal.WriteInt32(trustData, 3 * p + 8, 1); // WTD_CHOICE_FILE
                Marshal.WriteIntPtr(trustData, 4 * p + 8, fileInfo);
                // INVALID_HANDLE_VALUE as the window with WTD_UI_NONE means no dialog is shown;
                // only a return of zero counts as trusted.
                return WinVerifyTrust(new IntPtr(-1), genericVerifyAction, trustData) == 0;
            }
            finally
            {
                // Freed in the finally block so an exception from the native call does not leak
                // the unmanaged buffers.
                Marshal.FreeHGlobal(trustData);
                Marshal.FreeHGlobal(fileInfo);
                Marshal.FreeHGlobal(path);
            }
        }

        // This method extracts the certificate from a file. It returns either null or the certificate.
        private static X509Certificate2 GetCertificate(string filePath)
        {
            try
            {
                // Throws for unsigned files; the exception is logged and turned into null so the
                // caller only has to check for null.
                return new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
            }
            catch (Exception ex)
            {
                Log.Error("Error: Cannot verify the digital signature or no digital signature was found. " + ex.Message);
                return null;
            }
        }

        // This method verifies the validity period of the certificate
        private static bool ValidatePeriod (X509Certificate2 certificate)
        {
            bool result = false;
            // Both bounds are strict and use local time, so a certificate is rejected at exactly
            // its NotBefore or NotAfter instant.
            bool valid_not_before = DateTime.Compare(certificate.NotBefore, DateTime.Now) < 0;
            bool valid_not_after = DateTime.Compare(DateTime.Now, certificate.NotAfter) < 0;

            if (valid_not_before && valid_not_after)
            {
                result = true;
            }

            return result;
        }

        // This method checks if the subject is Valrolio
        private static bool IsSubjectValrolio (X509Certificate2 certificate)
        {
            // Both parts have to match, so the middle of the subject may change while the name and
            // the organization block stay fixed.
            return certificate.SubjectName.Name.StartsWith(certificateSubjectPrefix)
                && certificate.SubjectName.Name.EndsWith(certificateSubjectPostfix);
        }

        // This method verifies a file:
        //   1. Extract the certificate from the file and check that the signature matches the file content.
        //   2. Check that the certificate is readable and the certificate chain can be built.
        //   3. Check the validity period and the subject.
        public bool IsValid(string filePath)
        {
            bool result = false;

            X509Certificate2 certificate = GetCertificate(filePath);
            if (certificate == null)
                return result;

            // Make sure the signature covers the actual file content.
            if (!IsFileSignatureIntact(filePath))
            {
                Log.Error("Error: The digital signature does not match the file content. Certificate is " + certificate.SubjectName.Name);
                return result;
            }

            // Extract the certificate chain (to be populated with data below)
            var chain = new X509Chain();
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
            // Online revocation checks across the whole chain can take up to the one-minute
            // timeout for each lookup.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            chain.ChainPolicy.UrlRetrievalTimeout = urlTimeOut;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

            // Verify the certificate
            try
            {
                String strFailureDetail = "";

                // Make sure the certificate is readable.
                if (certificate.Verify() == true)
                {
                    // Make sure the certificate chain can be built.
                    if (chain.Build(certificate) == true)
                    {
                        // Check the validity and subject.
                        if (ValidatePeriod(certificate) && IsSubjectValrolio(certificate))
                        {
                            result = true;
                        }
                        else
                        {
                            strFailureDetail = "Error: Chain Not Valid (invalid period or subject). Certificate is " + certificate.SubjectName.Name;
                        }
                    }
                    else
                    {
                        // Build returns false for any chain error, including a revocation failure,
                        // and not only for a self-signed certificate.
                        strFailureDetail = "Error: Chain Not Valid (certificate is self-signed). Certificate is " + certificate.SubjectName.Name;
                    }
                }
                else
                {
                    // Certificate can't be read.
                    strFailureDetail = "Error: Chain Not Valid. Certificate is " + certificate.SubjectName.Name;
                }

                if (result == false)
                {
                    Log.Error(strFailureDetail);
                }
            }
            catch (ArgumentException e)
            {
                // This failure is only written to the console, not to the log file; result stays
                // false.
                Console.WriteLine("The certificate is not a valid certificate or is null. " + e.Message);
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                Log.Error("Error: The certificate is unreadable. " + e.Message);
            }

            return result;
        }
    }
}
