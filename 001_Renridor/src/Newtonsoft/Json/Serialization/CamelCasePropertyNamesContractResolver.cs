/*
 * Turns property names into camel case while contracts are resolved, by lowercasing only the first
 * character with invariant culture rules.
 */
namespace Newtonsoft.Json.Serialization
{
    using System;
    using System.Globalization;

    public class CamelCasePropertyNamesContractResolver : DefaultContractResolver
    {
        protected override string ResolvePropertyName(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
            {
                return propertyName;
            }
            // Names starting with anything but an uppercase letter, such as "id" or "_x", are
            // returned unchanged.
            if (!char.IsUpper(propertyName[0]))
            {
                return propertyName;
            }
            string str = char.ToLower(propertyName[0], CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            // Only the first character changes, so "URLValue" becomes "uRLValue" and "A" becomes
            // "a".
            if (propertyName.Length > 1)
            {
                str = str + propertyName.Substring(1);
            }
            return str;
        }
    }
}
