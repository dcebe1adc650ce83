using System;
using Common.Util;

namespace TrouterLibrary.Forwarder
{
    /// <summary>
    /// Encapsulates logic for selecting a best result, using priority of status codes.
    /// Currently not thread safe!
    /// </summary>
    /// <typeparam name="T">Type of the value to select from.</typeparam>
    public class BestResultSelector<T>
    {
        /// <summary>
        /// Array order is the ranking, lowest first: 504 beats 500 and 429 beats both. Any other
        /// failure code gets index -1.
        /// </summary>
        private static readonly int[] _statusCodePriorities = new int[] { 500, 504, 429 };

        /// <summary>
        /// The value -2 sits below IndexOf's -1, so the first unlisted failure still becomes the
        /// best result.
        /// </summary>
        private int _bestResultIndex = -2;

        public T? BestResult { get; set; }

        public void SetIfBetter(T result, int statusCode)
        {
            if (StatusCodeUtils.IsSuccessStatusCode(statusCode))
            {
                BestResult = result;

                // Don't build on top of a success response
                _bestResultIndex = _statusCodePriorities.Length;
            }
            else
            {
                int newStatusCodeIndex = Array.IndexOf(_statusCodePriorities, statusCode);
                if (newStatusCodeIndex > _bestResultIndex)
                {
                    BestResult = result;
                    _bestResultIndex = newStatusCodeIndex;
                }
            }
        }
    }
}
