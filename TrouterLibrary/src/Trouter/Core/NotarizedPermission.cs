using System;

namespace TrouterLibrary.Trouter.Core
{
    /// <summary>
    /// "NotarizedPermission" is a "Flags" enum. 
    /// Combine values with OR syntax to provide multiple options.
    /// </summary>
    [Flags]
    public enum NotarizedPermission
    {
        /// <summary>
        /// Connect is 0, so it is the value of an empty combination and HasFlag(Connect) is always
        /// true.
        /// </summary>
        Connect = 0,
        UnitTest = 1
    }

    public static class NotarizedPermissionExtensions
    {
        /// <summary>
        /// Use this extension method when you REALLY need an "invariant" string and the
        /// regular Enum.ToString() isn't acceptable. 
        /// </summary>
        public static string ToInvariantString(this NotarizedPermission value)
        {
            // Names 0 and 1 directly; other values, such as combinations, fall back to
            // Enum.ToString.
            var number = (uint) (int) value;
            if (number == 0)
            {
                return nameof(NotarizedPermission.Connect);
            }
            if (number == 1)
            {
                return nameof(NotarizedPermission.UnitTest);
            }

            return value.ToString();
        }
    }
}
