// Stand-in for Microsoft.Owin.IFormCollection / FormCollection (Katana): the parsed values of a url-encoded form.
using System.Collections.Generic;

namespace Microsoft.Owin
{
    /// <summary>The values of an application/x-www-form-urlencoded body.</summary>
    public interface IFormCollection : IReadableStringCollection
    {
    }

    /// <summary>The values of an application/x-www-form-urlencoded body.</summary>
    public class FormCollection : ReadableStringCollection, IFormCollection
    {
        /// <summary>Wraps <paramref name="store"/> (not copied).</summary>
        public FormCollection(IDictionary<string, string[]> store)
            : base(store)
        {
        }
    }
}
