/*
 * Wraps the client's proxy test so that any exception gives false and a normal return gives true,
 * instead of letting the exception propagate.
 */
namespace NLT
{
    class TestProxy
    {
        LicenseManagerClient client_;

        public TestProxy(LicenseManagerClient client)
        {
            client_ = client;
        }

        public bool Test(ProxyInformation testInfo)
        {
            try
            {
                client_.TestProxy(testInfo);
                return true;
            }
            catch
            {
                return false;
            }
        }

    }
}
