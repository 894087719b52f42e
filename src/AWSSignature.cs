/*
 * Builds a Base64 HMAC-SHA1 signature over a string-to-sign made of the fixed GET method, empty
 * MD5 and content-type slots, a date from the caller and a "/bucket/file" resource path. The key
 * is the UTF-8 bytes of the secret string. One HMACSHA1 instance, made in the constructor, serves
 * every Sign call until Dispose clears it.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Valrolio
{
    class AWSSignature : IHttpSigner, IDisposable
    {
        private static readonly string REQUEST_METHOD = "GET";
        private static readonly string REQUEST_CONTENT_MD5 = "";
        private static readonly string REQUEST_CONTENT_TYPE = "";

        private bool mDisposed = false;

        private readonly byte[] secret;
        private HMACSHA1 signer;


        public AWSSignature(string awsSecretKey)
        {
            secret = Encoding.UTF8.GetBytes(awsSecretKey);
            signer = new HMACSHA1(secret);
        }

        /// <summary>
        /// Lines are joined with "\n". For bucket "b", file "x.zip" and date D, the signed text is
        /// "GET\n\n\nD\n/b/x.zip".
        /// </summary>
        public string Sign(string awsBucketName, string fileName, string date)
        {
            StringBuilder toSign = new StringBuilder();

            toSign.Append(REQUEST_METHOD).Append("\n");
            toSign.Append(REQUEST_CONTENT_MD5).Append("\n");
            toSign.Append(REQUEST_CONTENT_TYPE).Append("\n");
            toSign.Append(date).Append("\n");
            // Bucket and file name go in as given, with no escaping and no trailing newline.
            toSign.Append("/" + awsBucketName + "/" + fileName);

            String toSignString = toSign.ToString();
            byte[] data = Encoding.UTF8.GetBytes(toSignString);

            byte[] signature = signer.ComputeHash(data);
            return Convert.ToBase64String(signature);
        }

        // https://msdn.microsoft.com/en-us/library/system.idisposable(v=vs.110).aspx
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (mDisposed)
                return;

            // If disposing equals true, dispose all managed resources.
            if (disposing)
            {
                // Dispose managed resources.
                if (signer != null)
                {
                    // Clear releases the HMAC, so Sign must not be called after Dispose.
                    signer.Clear();
                }
            }

            // Note disposing has been done.
            mDisposed = true;

        }
    }
}
