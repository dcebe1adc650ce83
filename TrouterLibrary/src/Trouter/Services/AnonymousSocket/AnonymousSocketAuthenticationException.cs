namespace TrouterLibrary.Trouter.Services.AnonymousSocket
{
    using System;

    /// <summary>
    /// Exception thrown when authentication of an anonymous socket failed.
    /// </summary>
    [Serializable]
    public class AnonymousSocketAuthenticationException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AnonymousSocketAuthenticationException"/> class.
        /// </summary>
        public AnonymousSocketAuthenticationException()
            : this("An error occurred during authentication of an anonymous socket connection")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AnonymousSocketAuthenticationException"/> class.
        /// </summary>
        /// <param name="message">Error message explaining reason.</param>
        public AnonymousSocketAuthenticationException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AnonymousSocketAuthenticationException"/> class.
        /// </summary>
        /// <param name="message">Error message explaining reason.</param>
        /// <param name="innerException">Inner exception.</param>
        public AnonymousSocketAuthenticationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
