namespace Common.Util
{
    using System;

    /// <summary>
    /// Enum helpers.
    /// </summary>
    public static class EnumUtil
    {
        /// <summary>
        /// Parses the string into an enum value, succeeding only if the value is a defined member of the enum.
        /// </summary>
        /// <param name="s">The string to parse.</param>
        /// <param name="ignoreCase">if set to <c>true</c>, case is ignored.</param>
        /// <param name="value">The parsed value.</param>
        /// <returns>True if parsed and defined, false otherwise.</returns>
        public static bool TryParseDefined<TEnum>(string s, bool ignoreCase, out TEnum value)
            where TEnum : struct, Enum
        {
            // TryParse alone also accepts numeric strings such as "42" that name no member;
            // IsDefined rejects those. Combined flags values fail IsDefined as well.
            return Enum.TryParse(s, ignoreCase, out value) && Enum.IsDefined(typeof(TEnum), value);
        }
    }
}
