/*
 * Exception for serialization failures, with empty, message, and message-plus-inner-exception
 * constructors.
 */
using System;

namespace Common.MessageStore
{
    public class SerializationException : Exception
    {
        public SerializationException()
        {
        }

        public SerializationException(string message) : base(message)
        {
        }

        public SerializationException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
