/*
 * Plain proxy settings that are passed to the licence client to be tested and stored.
 */
using ZenriLio;

namespace NLT
{
    public class ProxyInformation
    {
        public bool UseProxy;
        public string Address;
        public int Port;
        public bool UseAuthentication;
        public string UserName;
        public string Password;
    }
}
