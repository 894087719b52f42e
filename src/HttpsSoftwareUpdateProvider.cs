using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;

namespace Valrolio
{
    /// <summary>
    /// Fetches update files over HTTP or HTTPS; requests carry Date and Authorization headers only
    /// when built with a signer.
    /// </summary>
    public class HttpsSoftwareUpdateProvider : ISoftwareUpdateProvider
    {
        private readonly string mAWSAccessKey;

        private readonly string mProtocol;

        private IHttpSigner signer;

        // AWS headers
        private static readonly string DATE_HEADER = "Date";

        private static readonly string AUTHORIZATION_HEADER = "Authorization";

        // Other constants
        private static readonly int BUFFER_LEN =32768;

        private static readonly string DATE_TIME_FORMAT = "ddd, dd MMM yyyy HH:mm:ss ";

        private static readonly string GMT = "GMT";

        private static readonly string AUTHORIZATION_PREFIX = "AWS ";

        private static readonly string METHOD_NAME = "AddWithoutValidate";

        private static readonly string HTTP_PROTOCOL = "http";

        private static readonly string HTTPS_PROTOCOL = "https";

        /// <exception cref="ConfigErrorException">Configuration is invalid</exception>
        public HttpsSoftwareUpdateProvider(IConfig config, IHttpSigner iSigner, bool useHTTPS)
        {
            // The access key comes from the config passed in, but the server location is read from
            // Config.Instance on every request.
            mAWSAccessKey = config.GetValue<string>(ConfigKey.AgentUpdateAccessKeyId);
            signer = iSigner;

            if (useHTTPS)
            {
                mProtocol = HTTPS_PROTOCOL;
            }
            else
            {
                mProtocol = HTTP_PROTOCOL;
            } 
        }

        private string CreateURL()
        {
            // protocol + "://" + agentUpdateServerLocation + "/"
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(mProtocol);

            sb.Append("://");
            // The file name is appended after this slash, so a location ending in "/" yields a
            // double slash in the URL.
            sb.Append(Config.Instance.GetValue<string>(ConfigKey.AgentUpdateServerLocation));
            sb.Append("/");

            return sb.ToString();
        }

        /// <summary>
        /// With signer left null, prepareHttpWebRequest adds no Date or Authorization header.
        /// </summary>
        public HttpsSoftwareUpdateProvider(IConfig config, bool useHTTPS)
        {
            // Insecure access
            mAWSAccessKey = null;
            signer = null;

            if (useHTTPS)
            {
                mProtocol = HTTPS_PROTOCOL;
            }
            else
            {
                mProtocol = HTTP_PROTOCOL;
            }
        }

        public byte[] GetUpdateFileData(string fileName)
        {
            throw new NotSupportedException();
        }

        public List<string> GetUpdateFileLines(string fileName)
        {
            List<string> lines = null;
            Log.Debug("Retrieving " + fileName + " using " + mProtocol + ".");
            try
            {
                // GetResponse throws WebException on error statuses as well as network failures;
                // both are wrapped below.
                HttpWebResponse response = (HttpWebResponse)prepareHttpWebRequest(fileName).GetResponse();

                using (response)
                {
                    using (Stream rspStream = response.GetResponseStream())
                    {
                        // ReadLine drops line terminators; an empty body gives an empty list, so a
                        // successful call never returns null.
                        StreamReader rspData = new StreamReader(rspStream);
                        lines = new List<string>();
                        string buffer;

                        while ((buffer = rspData.ReadLine()) != null)
                        {
                            lines.Add(buffer);
                        }
                    }
                }
            }
            catch (Exception e) //URI Formatting, Web Request, I/O exceptions possible
            {
                throw new SoftwareUpdateCheckException("Exception while retrieving " + fileName + " using " + mProtocol + ": "
                    + e.Message, e);
            }
            return lines;
        }

        public bool DownloadFileTo(string fileName, string destPath)
        {
            Log.Debug("Downloading " + fileName + " using " + mProtocol + " to " + destPath);

            // An existing directory gets fileName appended; any other destPath is used as the file
            // path itself.
            if (Directory.Exists(destPath))
            {
                destPath = Path.Combine(destPath, fileName);
            }

            try
            {
                HttpWebResponse response = (HttpWebResponse)prepareHttpWebRequest(fileName).GetResponse();

                using (response)
                {
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        // File.Create overwrites an existing file, and a failure during the copy
                        // leaves the bytes already written at destPath.
                        using (Stream fileStream = File.Create(destPath)) //Exceptions possible
                        {
                            // Variables used for downloading the file
                            byte[] buffer = new byte[BUFFER_LEN]; // Chunk size to be read
                            int bytesRead = 0;

                            // Read returns 0 only at end of stream, and only bytesRead bytes of
                            // each chunk are written.
                            while ((bytesRead = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                fileStream.Write(buffer, 0, bytesRead);
                            }
                        }
                    }
                }
            }
            catch (Exception e) //URI Formatting, Web Request, I/O exceptions possible
            {
                throw new SoftwareUpdateDownloadException("Exception while downloading " + fileName + " using " + mProtocol + ": "
                    + e.Message, e);
            }
            // Failures always throw, so this method only ever returns true.
            return true;
        }

        public int DownloadFilesTo(string path, Func<string, bool> subsetPredicate)
        {
            throw new NotSupportedException();
        }

        /// <exception cref="SoftwareUpdateDownloadException">Can't add necessary header to the web request</exception>
        /// <exception cref="FormatException">fileName is absent or in the wrong format</exception>
        private HttpWebRequest prepareHttpWebRequest(string fileName)
        {
            // The URL is protocol + "://" + server location + "/" + fileName, with fileName not
            // escaped here.
            HttpWebRequest s3DownloadReq = (HttpWebRequest)WebRequest.Create(CreateURL() + fileName);
            s3DownloadReq.Method = "GET";

            if (signer != null)
            {
                addSettingsForRestrictedAccess(s3DownloadReq, fileName);
            }

            return s3DownloadReq;
        }

        /// <summary>
        /// Adds date and authorization headers to the WebReq object. The web request is
        /// signed first and the result is then added as an authorization header explicitly.
        /// </summary>
        /// <param name="WebReq">Web request to which to add headers</param>
        /// <param name="fileName">Name of the file to get in the web request</param>
        private void addSettingsForRestrictedAccess(HttpWebRequest WebReq, string fileName)
        {
            // Some header keys, e.g. "Date", are restricted and throw an exception if we try to
            // add them via the normal method in WebHeaderCollection. WebHeaderCollection has a
            // non-public method - "AddWithoutValidate" - that skips the validation for such header
            // keys. We need to use reflection in order to access this method.
            MethodInfo addMethod = WebReq.Headers.GetType()
                .GetMethod(METHOD_NAME, BindingFlags.NonPublic | BindingFlags.Instance);

            // The same string must go into both the Date header and the signature, so it is
            // computed once.
            string requestTime = getUTCTime();

            addMethod.Invoke(WebReq.Headers, new string[] { DATE_HEADER, requestTime });

            // At this point, all headers that we wish to sign must be present; the signature
            // header is added afterwards.
            string awsAuth = getAWSAuthorization(fileName, requestTime);
            
            // Authorization is not a restricted header, so the public Add accepts it.
            WebReq.Headers.Add(AUTHORIZATION_HEADER, awsAuth);
        }

        private string getAWSAuthorization(string fileName, string date)
        {
            string securitySignature = signer.Sign(Config.Instance.GetValue<string>(ConfigKey.AgentUpdateServerLocation),
                fileName, date);
            // With access key "AK" and signature "sig" the header value is "AWS AK:sig".
            return AUTHORIZATION_PREFIX + mAWSAccessKey + ":" + securitySignature;
        }

        private static string getUTCTime()
        {
            // Time comes from internet time servers, falling back to the local clock only when
            // none answers.
            DateTime currTime = InternetDateTime.GetNISTDateTime();
            // en-US fixes the English three-letter day and month names; HH gives a 24-hour clock,
            // and the literal "GMT" is appended.
            System.Globalization.CultureInfo provider = new System.Globalization.CultureInfo("en-US");
            return currTime.ToString(DATE_TIME_FORMAT, provider) + GMT;
        }
    }
}
