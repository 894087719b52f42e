/*
 * Fetches update files by name as bytes or lines, or downloads one file or a predicate-chosen
 * subset to disk, reporting success or a count.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using Microsoft.Win32;

namespace Valrolio
{
    public interface ISoftwareUpdateProvider
    {
        Byte[] GetUpdateFileData(string fileName);
        List<string> GetUpdateFileLines(string fileName);
        bool DownloadFileTo(string fileName, string destPath);

        int DownloadFilesTo(string downloadPath, Func<string, bool> subsetPredicate);
    }
}
