// Stand-in for the remote-workstation agent: sends one message to the control panel's named pipe
// the way the agent does, its fields given as arguments, for example
//   agent.exe Exit | Log.Info <text> | CreateIcon | Notification LicenseUpdate <type> <value>
// It waits for the echo, and exits with 1 when no control panel answers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;

namespace Valrolio.AgentStandIn
{
    static class Program
    {
        const string PipeName = "ProtectedPrefix\\Administrators\\valrolio_sys_tray_pipe";
        const int ConnectTimeoutMs = 10000;

        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: agent.exe <command> [field ...]");
                return 2;
            }

            // An 8-byte message number, then each field as a 4-byte length and its UTF-8 bytes.
            var message = new List<byte>(BitConverter.GetBytes((ulong)Process.GetCurrentProcess().Id));
            foreach (string field in args)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(field);
                message.AddRange(BitConverter.GetBytes(bytes.Length));
                message.AddRange(bytes);
            }

            string pipeName = PipeName + Process.GetCurrentProcess().SessionId;
            try
            {
                using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut,
                    PipeOptions.WriteThrough, TokenImpersonationLevel.Identification))
                {
                    pipe.Connect(ConnectTimeoutMs);
                    pipe.Write(message.ToArray(), 0, message.Count);
                    byte[] echo = new byte[1024];
                    if (pipe.Read(echo, 0, echo.Length) <= 0)
                    {
                        Console.Error.WriteLine("agent: the control panel did not answer");
                        return 1;
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("agent: no control panel on " + pipeName + ": " + e.Message);
                return 1;
            }
            return 0;
        }
    }
}
