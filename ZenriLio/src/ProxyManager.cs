/*
 * Applies proxy settings to web traffic: the given settings, or the stored ones when none are
 * given. The SOAP client uses the default web proxy; a WebClient gets the proxy itself.
 */
using System.Net;

namespace ZenriLio
{
    public static class ProxyManager
    {
        public static void SetProxy(WebClient client, ProxyInformation info)
        {
            if (info == null)
                info = ProxyRegistryStorage.Storage;
            WebProxy proxy = null;
            if (info.UseProxy)
            {
                proxy = new WebProxy(info.Address, info.Port);
                if (info.UseAuthentication)
                    proxy.Credentials = new NetworkCredential(info.UserName, info.Password);
            }
            WebRequest.DefaultWebProxy = proxy;
            if (client != null)
                client.Proxy = proxy;
        }
    }
}
