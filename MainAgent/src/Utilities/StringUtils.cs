using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace MainAgent.Utilities
{
    public static class StringUtils
    {
        /// <summary>
        /// The lines of a template joined with new lines.
        /// </summary>
        public static string ConvertStringArrayToString(string[] array)
        {
            return array == null ? "" : string.Join(Environment.NewLine, array);
        }

        /// <summary>
        /// Replaces each {Name} with the value of the property Name of the object (empty when it is
        /// null); a name the object doesn't have stays as written.
        /// </summary>
        public static string FormatWith(this string format, object source)
        {
            if (format == null || source == null)
            {
                return format;
            }
            Dictionary<string, PropertyInfo> properties = source.GetType().GetProperties().ToDictionary(p => p.Name);
            return Regex.Replace(format, @"\{(\w+)\}", match =>
                properties.TryGetValue(match.Groups[1].Value, out PropertyInfo property)
                    ? Convert.ToString(property.GetValue(source)) ?? ""
                    : match.Value);
        }
    }
}
