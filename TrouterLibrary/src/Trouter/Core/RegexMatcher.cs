namespace TrouterLibrary.Trouter.Core
{
    using Common.Json;
    using Microsoft.R9.Extensions.Diagnostics;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;


    /// <summary>
    /// A class which converts json encoded regex patterns to a dictionary of Regex and associated values
    /// and which allows client code to easily check whether a given string has a match in the regexMap.
    /// </summary>
    /// <typeparam name="T">Value type to be associated with the regex patterns.</typeparam>
    public class RegexMatcher<T>
    {
        /// <summary>
        /// string representation of the regex patterns
        /// </summary>
        public string RegexPatterns { get; private set; }

        private readonly List<(Regex match, T value)> _regexMap;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="regexPatterns">A json structure which maps json keys which are valid regex patterns to associated values of type T.</param>
        public RegexMatcher(string regexPatterns)
        {
            _regexMap = new List<(Regex match, T value)>();
            if (!string.IsNullOrWhiteSpace(regexPatterns))
            {
                var j = JsonParser.Parse(regexPatterns);
                // Only a JSON object is accepted, since its keys are the patterns; arrays and
                // unparsable input throw.
                if (j == null || j.IsArray())
                    Throws.ArgumentException(nameof(regexPatterns), "Invalid json-encoded regex patterns.");

                foreach (var key in j.Keys)
                {
                    // A value that does not convert to T falls back to default(T) as the lookup's
                    // default.
                    var value = j.Get(key, default(T));
                    // Patterns are compiled and case-insensitive; an invalid key throws when the
                    // matcher is constructed.
                    _regexMap.Add((new Regex(key, RegexOptions.Compiled | RegexOptions.IgnoreCase), value));
                }
            }
            // Stored as given, including null or whitespace, which produce a matcher that never
            // matches.
            RegexPatterns = regexPatterns;
        }

        /// <summary>
        /// Checks a given string to see if it matches with any of the regex patterns.
        /// </summary>
        /// <param name="str">The string to match with the internal regex patterns</param>
        /// <param name="value">The value returned is any regex pattern is matched.</param>
        /// <returns>True if the given string matches any of the regex patterns, otherwise false.</returns>
        public bool TryMatch(string str, out T value)
        {
            // Patterns are tried in JSON key order and the first match wins, so overlapping
            // patterns depend on that order.
            for (int i = 0; i < _regexMap.Count; i++)
            {
                var item = _regexMap[i];
                if (item.match.IsMatch(str))
                {
                    value = item.value;
                    return true;
                }
            }

            value = default(T);
            return false;
        }
    }
}
