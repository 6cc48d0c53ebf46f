/*
 * Holds small one-call helpers: JSON text via Newtonsoft.Json default settings, attribute lookup
 * on a type, and ordinal case-insensitive string equality.
 */
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.Helpers;

public static class ObjectExtensions
{
    public static string ToJson(this object value) => JsonConvert.SerializeObject(value);
}

public static class TypeExtensions
{
    /// <summary>
    /// Returns null when the type has no such attribute.
    /// </summary>
    public static T? GetCustomAttribute<T>(this Type type, bool inherit) where T : Attribute =>
        System.Reflection.CustomAttributeExtensions.GetCustomAttribute<T>(type, inherit);
}

public static class StringExtensions
{
    public static bool EqualsIgnoringCase(this string value, string other) => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
}
