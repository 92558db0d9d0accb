/*
 * The results the licence client reports for package work that does not simply succeed or fail.
 */
namespace NLT
{
    public enum ErrorCode
    {
        SUCCESS,
        LICENSE_FILE_NOT_FOUND,
        ACTIVATION_FAILED
    }
}
