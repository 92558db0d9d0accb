/*
 * The contract of a command handler of the licence service: one per protocol version.
 */
namespace CommandHandler
{
    public interface IHandler
    {
        void GetVersion(out int VerMajor, out int VerMinor);
        string HandleCommand(string data);
        bool CanAcceptRemoteClients(string productDescription = null);
    }
}
