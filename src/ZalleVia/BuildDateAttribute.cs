/*
 * An assembly-level attribute that parses a build timestamp from text, with GetBuildDate reading
 * it back from a given assembly or the entry assembly.
 */
using System.Globalization;
using System.Reflection;

namespace ZalleVia;

/// <summary>
/// Data kompilacji wpisywana do assembly przy budowaniu (Directory.Build.props)
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
public class BuildDateAttribute(string value) : Attribute
{
    /// <summary>
    /// ParseExact throws FormatException unless the text matches the pattern exactly, and that
    /// exception surfaces when the attribute is read.
    /// </summary>
    public DateTime DateTime { get; } = DateTime.ParseExact(value, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns null when there is no entry assembly or the attribute is absent.
    /// </summary>
    public static DateTime? GetBuildDate(Assembly? assembly = null) =>
        (assembly ?? Assembly.GetEntryAssembly())?.GetCustomAttribute<BuildDateAttribute>()?.DateTime;
}
