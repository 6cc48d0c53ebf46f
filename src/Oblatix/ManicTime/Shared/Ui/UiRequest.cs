/*
 * Defines the marker that says whether a UI request class needs an authenticated user, and two
 * shared JSON option sets. Both sets use web defaults, with camelCase names and case-insensitive
 * reading; one writes indented output and the other compact output.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Oblatix.ManicTime.Shared.Ui;

public enum UiRequestAccess
{
    None,
    Authenticated
}

[AttributeUsage(AttributeTargets.Class)]
public class UiRequestAttribute(UiRequestAccess access) : Attribute
{
    public UiRequestAccess Access { get; } = access;
}

public static class UiRequestJsonOptions
{
    public static readonly JsonSerializerOptions Default = new(JsonSerializerDefaults.Web) { WriteIndented = true, TypeInfoResolver = new DefaultJsonTypeInfoResolver() };

    public static readonly JsonSerializerOptions DefaultNotIndented = new(JsonSerializerDefaults.Web) { TypeInfoResolver = new DefaultJsonTypeInfoResolver() };
}
