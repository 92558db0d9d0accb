/*
 * Stand-in for the outside SOAP licensing service (the licence server that Service1SoapClient
 * calls). A licence server that always refuses: ActivateLic answers iRet 1 with no licence,
 * DeactivateSN answers false, CheckBlacklist answers an empty list (a refused check); only
 * TestConnection answers "ACK", so connectivity can be seen.
 * Start: mono LicensingService.exe [port], default 8731; it serves http://127.0.0.1:<port>/.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace LicensingServiceStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : "8731";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Licensing service stand-in on http://127.0.0.1:{0}/", port);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string action = (context.Request.Headers["SOAPAction"] ?? "").Trim('"');
                string operation = action.Substring(action.LastIndexOf('/') + 1);
                string result;
                switch (operation)
                {
                    case "TestConnection":
                        result = "<TestConnectionResult>ACK</TestConnectionResult>";
                        break;
                    case "ActivateLic":
                        result = "<ActivateLicResult><iRet>1</iRet><lic /></ActivateLicResult>";
                        break;
                    case "DeactivateSN":
                        result = "<DeactivateSNResult>false</DeactivateSNResult>";
                        break;
                    case "CheckBlacklist":
                        result = "<CheckBlacklistResult />";
                        break;
                    default:
                        context.Response.StatusCode = 404;
                        context.Response.Close();
                        continue;
                }
                Console.WriteLine("{0}: refused unless TestConnection", operation);
                byte[] body = Encoding.UTF8.GetBytes(
                    "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
                    "<" + operation + "Response xmlns=\"http://tempuri.org/\">" + result + "</" + operation + "Response></soap:Body></soap:Envelope>");
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
