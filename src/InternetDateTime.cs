/*
 * Fetches the current time from a randomly chosen internet time server and falls back to the local
 * UTC clock if none answers in time. It makes up to five attempts, each opening a TCP connection
 * to port 13 and reading the whole reply. A reply is used only if it carries the UTC(NIST) marker
 * at a fixed offset. The signing code in HttpsSoftwareUpdateProvider calls it for its Date header.
 */
using System;

namespace Valrolio
{
    class InternetDateTime
    {
        // Time servers list
        private static string[] NIST_SERVERS =
        {
            "time-a.nist.gov",
            "time-b.nist.gov",
            "time-a.timefreq.bldrdoc.gov",
            "time-b.timefreq.bldrdoc.gov",
            "time-c.timefreq.bldrdoc.gov",
            "utcnist.colorado.edu",
            "time.nist.gov",
            "time-nw.nist.gov",
            "nist1.datum.com",
            "nist1.dc.certifiedtime.com",
            "nist1.nyc.certifiedtime.com",
            "nist1.sjc.certifiedtime.com",
        };

        private static readonly Int32 SERVER_PORT = 13;

        private static readonly string UTC_SIGNATURE = "UTC(NIST)";

        private static readonly Int32 UTC_START_POSITION = 38;

        private static readonly Int32 UTC_END_POSITION = UTC_START_POSITION + UTC_SIGNATURE.Length;

        private static readonly String UTC_FORMAT = "yy-MM-dd HH:mm:ss";

        private static readonly Int32 TIME_START_POSITION = 7;

        private static readonly Int32 TIME_LEN = 17;

        private static readonly Int32 ATTEMPTS = 5;

        public static DateTime GetNISTDateTime()
        {
            // Seeding from the current millisecond gives only 1000 possible sequences. Attempts
            // may also pick the same server more than once, because indices are drawn
            // independently from 0 to 11.
            Random random = new Random(DateTime.Now.Millisecond);
            DateTime retTime = DateTime.MinValue;
            string response = string.Empty;
            bool dateTimeRetrived = false;

            // The loop leaves early only after a successful parse. Connection, timeout and parse
            // errors are logged and the next attempt is made.
            for (int i = 0; i < ATTEMPTS; i++)
            {
                System.Net.Sockets.TcpClient tc = null;
                try
                {
                    // Randomly pick a hostname from the NIST_SERVERS array
                    int idx = random.Next(0, NIST_SERVERS.Length);
                    string Server = NIST_SERVERS[idx];

                    Log.Debug("trying time server: " + Server);

                    //Open connection to the time server (13)
                    tc = new System.Net.Sockets.TcpClient(Server, SERVER_PORT);
                    // This is a one-second read timeout. If the server keeps the connection open
                    // longer, ReadToEnd throws, and the catch treats it as a failed attempt.
                    tc.ReceiveTimeout = 1000;

                    //Check that the connection is open; the reply is read as it arrives
                    if (tc.Connected)
                    {
                        Log.Debug("server connected");

                        System.IO.StreamReader sr = new System.IO.StreamReader(tc.GetStream());

                        //Read the response
                        response = sr.ReadToEnd();
                        sr.Close();

                        //If there is a response, parse it
                        if (response.Length > UTC_END_POSITION
                            && response.Substring(UTC_START_POSITION, UTC_SIGNATURE.Length).Equals(UTC_SIGNATURE))
                        {
                            // This is reached only for replies of at least 48 characters whose
                            // characters 38 to 46 read UTC(NIST). Characters 7 to 23 are then
                            // parsed as yy-MM-dd HH:mm:ss with the invariant culture.
                            retTime = DateTime.ParseExact(response.Substring(TIME_START_POSITION,
                                TIME_LEN), UTC_FORMAT, System.Globalization.CultureInfo.InvariantCulture);
                            dateTimeRetrived = true;
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    string errorMessage = "Error connecting to time server: " + ex.Message;
                    if (ex.StackTrace != null)
                    {
                        errorMessage += System.Environment.NewLine + ex.StackTrace;
                    }
                    Log.Debug(errorMessage);
                }
                finally
                {
                    if (tc != null)
                    {
                        // The connection is closed on success, failure and the early break alike.
                        tc.Close();
                    }
                }
            }

            if (!dateTimeRetrived)
            {
                // The local clock is used only after all five attempts fail, so in that case the
                // result is only as accurate as the machine's clock.
                retTime = DateTime.UtcNow;
                Log.Debug("Retrieving Internet date time failed. Using system date time.");
            }

            return retTime;
        }
    }
}
