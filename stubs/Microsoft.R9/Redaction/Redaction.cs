// Stand-in for Microsoft.R9.Extensions.Redaction (R9): redactors chosen by the data class of a value.
using System;
using Microsoft.R9.Extensions.Data.Classification;

namespace Microsoft.R9.Extensions.Redaction
{
    /// <summary>Turns a value of a sensitive data class into the text that may be logged.</summary>
    public abstract class Redactor
    {
        public abstract string Redact(ReadOnlySpan<char> source);
    }

    /// <summary>Gives the redactor of a data class.</summary>
    public interface IRedactorProvider
    {
        Redactor GetRedactor(DataClass dataClass);
    }
}
