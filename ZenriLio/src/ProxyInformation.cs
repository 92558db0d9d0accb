/*
 * Proxy settings of the licence service (CP/GP/TC commands).
 */
namespace ZenriLio
{
    public class ProxyInformation
    {
        public bool UseProxy;
        public string Address = "";
        public int Port;
        public bool UseAuthentication;
        public string UserName = "";
        public string Password = "";
    }
}
