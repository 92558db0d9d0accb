/*
 * Exception type with the four standard constructors and the [Serializable] attribute, so
 * instances can be serialized; Handler_1_1.SetProductAndVersion catches it and answers
 * err_service_corrupted instead of letting it propagate.
 */
using System;
using System.Runtime.Serialization;

namespace CommandHandler_1_1
{
    [Serializable()]
    public class CorruptionException : Exception
    {
        public CorruptionException()
            : base()
        { 
        }

        public CorruptionException( string message )
            : base( message )
        {            
        }

        public CorruptionException( string message, Exception inner )
            : base( message, inner )
        {
        }

        protected CorruptionException( 
            SerializationInfo info, 
            StreamingContext context )
            : base( info, context )
        {
        }
    }   // CorruptionException

}  // ns CommandHandler_1_1
