/*
 * Defines the two exceptions that end a run: one for a corrupted installation, and one that
 * carries the numeric exit code Main returns.
 */
using System;

namespace NLT
{
    [Serializable]
    public class CorruptionException : Exception
    {
        public CorruptionException() : base()
        {
        }
    }

    [Serializable]
    public class CommandException : Exception
    { 
        private int exitCode_;
        
        /// <summary>
        /// The parameterless constructor leaves the code at zero, which is the same value Main
        /// returns for a successful run.
        /// </summary>
        public CommandException() : base()
        {
        }

        public CommandException(int exitCode) : base()
        {
            exitCode_ = exitCode;
        }

        public int ExitCode
        {
            get { return exitCode_; }
        }
    }
}
