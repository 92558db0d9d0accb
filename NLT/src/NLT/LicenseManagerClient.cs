/*
 * The client of the licence service's text protocol (1.1). On connecting it sends the protocol version,
 * "1.1<EOF>", which the service answers in kind; then each command is sent as "XX param<EOF>" over TCP and each answer is read up to its "<EOF>"; an answer starting with "ERROR" carries the
 * service's error code. The service's address and port come from the App.config settings
 * ServiceAddress and ServicePort.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace NLT
{
    public class LicenseManagerClient
    {
        private const string Envelope = "<EOF>";

        /// <summary>
        /// Set while the window reconfigures the service, so that background checks keep away.
        /// </summary>
        public static bool m_Reconfiguration;

        private readonly string m_address;
        private TcpClient m_tcp;
        private NetworkStream m_stream;

        /// <summary>
        /// A null address takes the ServiceAddress setting.
        /// </summary>
        public LicenseManagerClient(string address)
        {
            m_address = address ?? ConfigurationManager.AppSettings["ServiceAddress"];
        }

        /// <summary>
        /// Connects and asks for the serials, which makes the service load its licence set.
        /// </summary>
        public bool Init(out string error)
        {
            try
            {
                Send("GS", null);
                error = null;
                return true;
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
        }

        /// <summary>
        /// With no proxy, only the service is asked for its protocol version; with a proxy, the
        /// service tests the licence server through it. Throws on failure.
        /// </summary>
        public void TestConnection(ProxyInformation info)
        {
            if (info == null)
                Send("GV", null);
            else
                Send("TC", ProxyParameter(info));
        }

        public void EndConnection()
        {
            if (m_tcp != null)
                m_tcp.Close();
            m_tcp = null;
        }

        public void TestProxy(ProxyInformation info)
        {
            TestConnection(info);
        }

        public void ChangeProxyInfo(ProxyInformation info)
        {
            Send("CP", ProxyParameter(info));
        }

        /// <summary>
        /// The second value, when given, is sent as the fingerprint to activate for; otherwise the
        /// service uses its own.
        /// </summary>
        public bool ActivateLicense(string serial, string hardwareFingerprint)
        {
            return TrySend("AL", hardwareFingerprint == null ? serial : serial + " " + hardwareFingerprint) != null;
        }

        public bool DeactivateLicense(string serial)
        {
            return TrySend("DA", serial) != null;
        }

        public bool RemoveLicense(string serial)
        {
            return TrySend("RL", serial) != null;
        }

        /// <summary>
        /// Returns the serial of the downloaded licence, or null.
        /// </summary>
        public string DownloadLicense(string serial)
        {
            return TrySend("DL", serial);
        }

        /// <summary>
        /// Imports the licence text and returns its serial, or null.
        /// </summary>
        public string LoadLicense(string licenseContent)
        {
            return licenseContent == null ? null : TrySend("IL", licenseContent);
        }

        public string GetHardwarefingerprint()
        {
            return Send("GH", null);
        }

        /// <summary>
        /// Imports every licence of the package and returns the names of those that failed.
        /// closeDialog is false when the service could not be reached.
        /// </summary>
        public List<string> ImportPackage(PackageContents package, out bool closeDialog)
        {
            closeDialog = false;
            List<string> failed = package.Licenses.Where(l => LoadLicense(l.Value) == null).Select(l => l.Key).ToList();
            closeDialog = m_tcp != null;
            return failed;
        }

        /// <summary>
        /// Reactivates the moved licences here: each is downloaded, then activated. A licence that
        /// cannot be downloaded gives LICENSE_FILE_NOT_FOUND, one that is not activated
        /// ACTIVATION_FAILED.
        /// </summary>
        public void ImportLicensesFromMoving(PackageContents package, out ErrorCode errorCode)
        {
            errorCode = ErrorCode.SUCCESS;
            foreach (string serial in package.Licenses.Keys)
            {
                if (DownloadLicense(serial) == null)
                    errorCode = ErrorCode.LICENSE_FILE_NOT_FOUND;
                else if (!ActivateLicense(serial, null))
                    errorCode = ErrorCode.ACTIVATION_FAILED;
                if (errorCode != ErrorCode.SUCCESS)
                    return;
            }
        }

        /// <summary>
        /// Writes a package for manual activation: the serials of the moved licences, each with
        /// this machine's fingerprint as its content.
        /// </summary>
        public void CreateReactivationPackage(PackageContents package, string path, out ErrorCode errorCode)
        {
            string hwfp = GetHardwarefingerprint();
            PackageContents manual = new PackageContents() { ContentType = PackageContentType.ManualActivation };
            foreach (string serial in package.Licenses.Keys)
                manual.Licenses[serial] = hwfp;
            manual.Export(path);
            errorCode = ErrorCode.SUCCESS;
        }

        /// <summary>
        /// The service's proxy format: use, address, port, authentication, user and password,
        /// separated and ended by ':', the texts as Base64 of their UTF-16 bytes.
        /// </summary>
        private static string ProxyParameter(ProxyInformation info)
        {
            Func<string, string> text = s => Convert.ToBase64String(Encoding.Unicode.GetBytes(s ?? ""));
            return string.Format("{0}:{1}:{2}:{3}:{4}:{5}:", info.UseProxy, text(info.Address), info.Port, info.UseAuthentication, text(info.UserName), text(info.Password));
        }

        /// <summary>
        /// Like Send, but gives null instead of throwing.
        /// </summary>
        private string TrySend(string command, string parameter)
        {
            try
            {
                return Send(command, parameter);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sends one command, connecting first if needed, and returns the answer without its
        /// "<EOF>". An ERROR answer throws.
        /// </summary>
        private string Send(string command, string parameter)
        {
            if (m_tcp == null)
                Connect();
            byte[] request = Encoding.UTF8.GetBytes(command + (parameter == null ? "" : " " + parameter) + Envelope);
            m_stream.Write(request, 0, request.Length);

            string answer = Receive();
            if (answer.StartsWith("ERROR"))
                throw new InvalidOperationException(command + ": " + answer);
            return answer;
        }

        private string Receive()
        {
            List<byte> received = new List<byte>();
            byte[] buffer = new byte[4096];
            string text;
            while ((text = Encoding.UTF8.GetString(received.ToArray())).IndexOf(Envelope) < 0)
            {
                int n = m_stream.Read(buffer, 0, buffer.Length);
                if (n == 0)
                    throw new InvalidOperationException("The licence service closed the connection.");
                received.AddRange(buffer.Take(n));
            }
            return text.Substring(0, text.IndexOf(Envelope));
        }

        private void Connect()
        {
            TcpClient tcp = new TcpClient(m_address, int.Parse(ConfigurationManager.AppSettings["ServicePort"]));
            m_tcp = tcp;
            m_stream = tcp.GetStream();
            byte[] version = Encoding.UTF8.GetBytes("1.1" + Envelope);
            m_stream.Write(version, 0, version.Length);
            if (Receive() != "1.1")
                throw new InvalidOperationException("The licence service does not speak protocol 1.1.");
        }
    }
}
