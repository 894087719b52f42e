/*
 * Produces a signature string from a bucket name, file name and date.
 */
using System;
using Microsoft.Win32;

namespace Valrolio
{
    public interface IHttpSigner
    {
        String Sign(String awsBucketName, String fileName, String date);
    }
}
