/*
 * An operation of the licence store failed: Code says which step, Details is the public message.
 */
using System;

namespace ZenriLio
{
    public class ErrorCodeException : Exception
    {
        public ErrorCode Code { get; private set; }
        public string Details { get; private set; }

        public ErrorCodeException(ErrorCode code, string details)
            : base(details)
        {
            Code = code;
            Details = details;
        }
    }
}
