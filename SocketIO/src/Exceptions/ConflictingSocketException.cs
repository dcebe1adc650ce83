/*
 * Exception type that the long-poll connect path in SocketIOMiddleware maps to an HTTP 409
 * Conflict response.
 */
using System;

namespace SocketIO.Exceptions
{
    public class ConflictingSocketException : Exception
    {
        public ConflictingSocketException(string message) : base(message)
        {
        }

        public ConflictingSocketException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
