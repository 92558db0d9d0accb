/*
 * The licence service: listens on ListenAddress:ListenPort (App.config) and gives each connection
 * its own command handler. A client first sends its protocol version, "1.1<EOF>" or "1.0<EOF>",
 * and gets the same version back ("ERROR<EOF>" and the connection closes when no handler has it);
 * every further command ending "<EOF>" goes to the handler's HandleCommand and its answer is
 * written back. Clients from other machines are served only when CanAcceptRemoteClients allows.
 * The Restricted and OEM settings give the handlers' modes; all handlers share one store lock.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CommandHandler;

namespace LicenseService
{
    public static class Program
    {
        private const string Envelope = "<EOF>";
        private static readonly Mutex StoreLock = new Mutex();

        public static void Main()
        {
            Trace.Listeners.Add(new ZenriLio.Log4netTraceListener());
            var listener = new TcpListener(IPAddress.Parse(ConfigurationManager.AppSettings["ListenAddress"]),
                                           int.Parse(ConfigurationManager.AppSettings["ListenPort"]));
            listener.Start();
            Console.WriteLine("Licence service listening on " + listener.LocalEndpoint);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static IHandler CreateHandler(string version)
        {
            bool restricted = bool.Parse(ConfigurationManager.AppSettings["Restricted"]);
            bool oem = bool.Parse(ConfigurationManager.AppSettings["OEM"]);
            if (version == "1.1")
                return new CommandHandler_1_1.Handler_1_1(StoreLock, restricted, oem);
            if (version == "1.0")
                return new CommandHandler_1_0.Handler_1_0(StoreLock, restricted, oem);
            return null;
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    var pending = new StringBuilder();
                    string version = ReadCommand(stream, pending);
                    IHandler handler = version == null ? null : CreateHandler(version);
                    bool remote = !IPAddress.IsLoopback(((IPEndPoint)client.Client.RemoteEndPoint).Address);
                    if (handler == null || (remote && !handler.CanAcceptRemoteClients()))
                    {
                        Write(stream, "ERROR" + Envelope);
                        return;
                    }
                    int major, minor;
                    handler.GetVersion(out major, out minor);
                    Write(stream, major + "." + minor + Envelope);

                    string command;
                    while ((command = ReadCommand(stream, pending)) != null)
                        Write(stream, handler.HandleCommand(command + Envelope));
                }
                catch (Exception e)
                {
                    ZenriLio.InternalLog.Log(TraceEventType.Error, "Connection ended: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Reads up to the next "&lt;EOF&gt;" and gives the text before it; null when the client closes.
        /// </summary>
        private static string ReadCommand(NetworkStream stream, StringBuilder pending)
        {
            byte[] buffer = new byte[4096];
            int end;
            while ((end = pending.ToString().IndexOf(Envelope)) < 0)
            {
                int n = stream.Read(buffer, 0, buffer.Length);
                if (n == 0)
                    return null;
                pending.Append(Encoding.UTF8.GetString(buffer, 0, n));
            }
            string command = pending.ToString(0, end);
            pending.Remove(0, end + Envelope.Length);
            return command;
        }

        private static void Write(NetworkStream stream, string answer)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
