/*
 * Turns a web or WCF communication failure into an error code and a public message.
 */
using System;
using System.Net;
using System.ServiceModel;

namespace ZenriLio
{
    public static class WebErrorConverter
    {
        public static ErrorCode GetErrorCodeFromException(Exception ex)
        {
            WebException web = ex as WebException ?? ex.InnerException as WebException;
            HttpWebResponse response = web == null ? null : web.Response as HttpWebResponse;
            if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                return ErrorCode.LICERRORLICDOWNLOADFAILED;
            if (response != null && response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                return ErrorCode.err_authentication_answer;
            if (ex is EndpointNotFoundException || (web != null && (web.Status == WebExceptionStatus.ConnectFailure
                || web.Status == WebExceptionStatus.NameResolutionFailure || web.Status == WebExceptionStatus.ProxyNameResolutionFailure
                || web.Status == WebExceptionStatus.Timeout)))
                return ErrorCode.LICINFOCONSRVNOTAVAIL;
            return ErrorCode.err_server_comm;
        }

        public static string GetPublicErrorStringFromException(Exception ex)
        {
            switch (GetErrorCodeFromException(ex))
            {
                case ErrorCode.LICERRORLICDOWNLOADFAILED: return "The server has no such file.";
                case ErrorCode.err_authentication_answer: return "The proxy asks for authentication.";
                case ErrorCode.LICINFOCONSRVNOTAVAIL: return "The server is not available.";
                default: return "Communication with the server failed.";
            }
        }
    }
}
