// Stand-in for Microsoft.R9.Extensions.Diagnostics.Throws (R9): argument checks that throw the matching exceptions.
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Microsoft.R9.Extensions.Diagnostics
{
    /// <summary>Throw helpers: each check returns its argument when it passes.</summary>
    public static class Throws
    {
        /// <summary>Throws <see cref="System.ArgumentNullException"/> when <paramref name="argument"/> is null.</summary>
        public static T IfNull<T>([NotNull] T argument, [CallerArgumentExpression(nameof(argument))] string paramName = "")
        {
            if (argument is null)
            {
                throw new System.ArgumentNullException(paramName);
            }
            return argument;
        }

        /// <summary>Throws when <paramref name="argument"/> is null or empty.</summary>
        public static string IfNullOrEmpty([NotNull] string argument, [CallerArgumentExpression(nameof(argument))] string paramName = "")
        {
            if (argument is null)
            {
                throw new System.ArgumentNullException(paramName);
            }
            if (argument.Length == 0)
            {
                throw new System.ArgumentException("Argument is an empty string.", paramName);
            }
            return argument;
        }

        [DoesNotReturn]
        public static void ArgumentException(string paramName, string message)
        {
            throw new System.ArgumentException(message, paramName);
        }

        [DoesNotReturn]
        public static void ArgumentOutOfRangeException(string paramName, string message)
        {
            throw new System.ArgumentOutOfRangeException(paramName, message);
        }

        [DoesNotReturn]
        public static void ArgumentOutOfRangeException(string paramName, object actualValue, string message)
        {
            throw new System.ArgumentOutOfRangeException(paramName, actualValue, message);
        }

        [DoesNotReturn]
        public static void InvalidOperationException(string message)
        {
            throw new System.InvalidOperationException(message);
        }
    }
}
