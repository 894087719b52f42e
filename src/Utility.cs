using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Management;

using Microsoft.Win32;

using Valrolio.Licensing;
using Valrolio.Util;

namespace Valrolio
{
    public interface IUtility
    {
        string AgentInstallFolder { get; }
        string AgentTempFolder { get; }
        string ApplicationDataFolder { get; }
        string GetApplicationDataFolder(string subFolder);
        string GetProgramFilesPath();
        string GetValrolioDataFolder(string subFolder);
        bool IsPCoIPServerRunning();
        string ValrolioDataFolder { get; }
    }

    /// <summary>
    /// Progress UI for building a support file: configure step and maximum, report gathering and
    /// zipping, then complete or reset.
    /// </summary>
    public interface IProgressDialog
    {
        void Initialize();
        void Configure(int step, long maxProgressValue);
        void UpdateSystemInfoGatheringStatus();
        /// <summary>
        /// Counts are longs so large file sets do not overflow; successCount is at most
        /// totalFileCount.
        /// </summary>
        void UpdateFileZippingStatus(long successCount, long totalFileCount);
        void Complete();
        void Reset();
        /// <summary>
        /// Returns whether the user chose to cancel processing.
        /// </summary>
        bool CancelProcessingDialog();
    }

    /// <summary>
    /// Both verifiers return true only when the file passes the check.
    /// </summary>
    public interface ISignatureVerifier
    {
        bool IsValid(string filePath);
    }

    public interface IAuthenticodePolicyVerifier
    {
        bool IsValid(string fileName);
    }
}
