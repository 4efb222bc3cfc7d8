/*
 * Shared helpers used across the program: value conversion for database rows and dictionaries,
 * small string, bit and range operations, code page 1250 text, XML loading and XPath reads that
 * fall back to defaults instead of throwing, and lookups in the (Name, Value) parameter arrays
 * that entity SelectSQL methods receive. The XML readers build on one another: GetDate, GetInt and
 * GetDecimal parse what GetString returns, so a missing node and an unparsable value give the same
 * default.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace ZalleVia;

public static class Extensions
{
    /// <summary>
    /// Marks "no date": GetDate returns it when parsing fails, and entities such as Zamhead seed
    /// their date columns with the same value.
    /// </summary>
    public static readonly DateTime NoDate = new DateTime(1899, 12, 30);

    /// <summary>
    /// Konwersja wartości z bazy/słownika: NULL (DBNull) = wartość domyślna
    /// </summary>
    public static T ConvertValue<T>(object v, T def) => (T)ConvertValue(v, def, typeof(T));

    /// <summary>
    /// Checks run in order. Null or DBNull gives def. A value already of the target type is
    /// returned as is, with nullable types unwrapped so int? accepts a boxed int. Strings and
    /// byte[] convert through code page 1250, and enums go through Int32. A blank string gives def
    /// before Convert.ChangeType could throw on it. Example: "  " to int yields def, and "7" to an
    /// enum yields its member with value 7.
    /// </summary>
    public static object ConvertValue(object v, object def, Type type)
    {
        if (v == null || v is DBNull)
            return def;
        var t = Nullable.GetUnderlyingType(type) ?? type;
        if (t.IsInstanceOfType(v))
            return v;
        if (t == typeof(string))
            return v is byte[] b ? b.GetString() : Convert.ToString(v, CultureInfo.InvariantCulture);
        if (t == typeof(byte[]))
            return v is string s ? Encoding.GetEncoding(1250).GetBytes(s) : def;
        if (t.IsEnum)
            return Enum.ToObject(t, Convert.ToInt32(v, CultureInfo.InvariantCulture));
        if (v is string str && str.Trim().Length == 0)
            return def;
        return Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
    }

    // --- string ---
    public static bool IsEmpty(this string? s) => string.IsNullOrEmpty(s);
    public static bool IsNotEmpty(this string? s) => !string.IsNullOrEmpty(s);

    /// <summary>
    /// Trims before parsing, so " 42 " gives 42; null, non-numeric text and values beyond the int
    /// range give def.
    /// </summary>
    public static int ToIntDef(this string? s, int def) => int.TryParse(s?.Trim(), out var i) ? i : def;

    /// <summary>
    /// Never throws on length: Left("abc", 5) is "abc", and a negative n gives "" because Substring
    /// gets Math.Max(n, 0).
    /// </summary>
    public static string Left(this string? s, int n) => s == null ? "" : s.Length <= n ? s : s.Substring(0, Math.Max(n, 0));

    /// <summary>
    /// Count is clipped to the end of the string: Delete("abcdef", 4, 10) gives "abcd". An index
    /// past the end, or a count of 0 or less, returns s unchanged.
    /// </summary>
    public static string Delete(this string s, int index, int count)
    {
        if (string.IsNullOrEmpty(s) || index >= s.Length || count <= 0)
            return s;
        return s.Remove(index, Math.Min(count, s.Length - index));
    }

    public static string ValueNL(this string? list, string key, string def = "") => Utils.StringList.ValueNL(list, key, def);

    /// <summary>
    /// Lowers the rest of the string, using the current culture: "aBC" gives "Abc".
    /// </summary>
    public static string Capitalize(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1).ToLower();

    /// <summary>
    /// Types outside the list fall back to Type.Name, so DateTime gives "DateTime" and int? gives
    /// "Nullable`1".
    /// </summary>
    public static string PrimitiveTypeName(Type t) => t switch
    {
        _ when t == typeof(int) => "int",
        _ when t == typeof(short) => "short",
        _ when t == typeof(long) => "long",
        _ when t == typeof(string) => "string",
        _ when t == typeof(decimal) => "decimal",
        _ when t == typeof(double) => "double",
        _ when t == typeof(bool) => "bool",
        _ when t == typeof(byte[]) => "byte[]",
        _ => t.Name
    };

    // --- int ---
    public static string Odmien(this int i, string w1, string w234 = "", string w5 = "", bool dolacz = true) =>
        Utils.String.Odmien(i, w1, w234, w5, dolacz);

    /// <summary>
    /// Bit 0 is the lowest: for 5 (binary 101), GetBit(2) is true and GetBit(1) is false.
    /// </summary>
    public static bool GetBit(this int v, int bit) => ((v >> bit) & 1) == 1;

    /// <summary>
    /// 5.SetBit(1) gives 7, and 5.SetBit(0, false) gives 4.
    /// </summary>
    public static int SetBit(this int v, int bit, bool value = true) => value ? v | (1 << bit) : v & ~(1 << bit);

    /// <summary>
    /// Clamps v to [min, max]: 15.InRange(0, 10) gives 10. If min exceeds max, the result is always
    /// max.
    /// </summary>
    public static int InRange(this int v, int min, int max) => Math.Min(Math.Max(v, min), max);

    // --- byte[] ---
    public static bool IsEmpty(this byte[]? b) => b == null || b.Length == 0;

    /// <summary>
    /// Decodes with code page 1250, the same code page ConvertValue uses for byte[] and string;
    /// null gives "".
    /// </summary>
    public static string GetString(this byte[]? b) => b == null ? "" : Encoding.GetEncoding(1250).GetString(b);

    /// <summary>
    /// XML bez BOM i bez znaków niedozwolonych w XML
    /// </summary>
    public static byte[] RepairedXml(this byte[] b)
    {
        // TrimStart drops every leading U+FEFF. The filter keeps the characters XmlConvert
        // accepts, plus both halves of a valid surrogate pair (the high half matches at i, the low
        // half at i - 1), because IsXmlChar rejects each half on its own. Lone surrogates and
        // disallowed control characters are removed.
        var s = Encoding.UTF8.GetString(b).TrimStart('\uFEFF');
        return Encoding.UTF8.GetBytes(new string(s.Where((c, i) => XmlConvert.IsXmlChar(c) || char.IsSurrogatePair(s, i) || i > 0 && char.IsSurrogatePair(s, i - 1)).ToArray()));
    }

    /// <summary>
    /// Dokument XML bez domyślnej przestrzeni nazw (ścieżki XPath bez prefiksów)
    /// </summary>
    public static XmlDocument LoadXmlDocument(this byte[] b)
    {
        var doc = new XmlDocument();
        // The pattern needs xmlns= right after whitespace, so only default namespace declarations
        // are removed and prefixed xmlns:x ones stay.
        doc.LoadXml(Regex.Replace(Encoding.UTF8.GetString(b.RepairedXml()), @"\sxmlns=""[^""]*""", ""));
        return doc;
    }

    // --- XmlNode ---
    private static XmlNode Ctx(XmlNode n) => n is XmlDocument d ? d.DocumentElement : n;

    /// <summary>
    /// Given an XmlDocument, the XPath is evaluated against its root element, so relative paths
    /// start there; no match gives "".
    /// </summary>
    public static string GetString(this XmlNode n, string xpath) => Ctx(n)?.SelectSingleNode(xpath)?.InnerText ?? "";

    public static DateTime GetDate(this XmlNode n, string xpath) =>
        DateTime.TryParse(n.GetString(xpath), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : NoDate;

    public static int GetInt(this XmlNode n, string xpath, int def = 0) => n.GetString(xpath).ToIntDef(def);

    /// <summary>
    /// NumberStyles.Number with the invariant culture treats a comma as a thousands separator:
    /// "12.50" gives 12.50, but "1,5" gives 15.
    /// </summary>
    public static decimal GetDecimal(this XmlNode n, string xpath, decimal def = 0) =>
        decimal.TryParse(n.GetString(xpath), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : def;

    /// <summary>
    /// A null array, or a path with no match, yields an empty sequence rather than null.
    /// </summary>
    public static IEnumerable<XmlNode> GetNodes(this XmlNode n, string xpath) =>
        Ctx(n)?.SelectNodes(xpath)?.Cast<XmlNode>() ?? [];

    public static IEnumerable<string> GetStrings(this XmlNode n, string xpath) => n.GetNodes(xpath).Select(i => i.InnerText);

    // --- object ---
    public static string Serialize(this object o)
    {
        using var sw = new StringWriter();
        new XmlSerializer(o.GetType()).Serialize(sw, o);
        return sw.ToString();
    }

    // --- parametry SelectSQL ---
    public static bool HasParam(this (string Name, object Value)[] p, string name) =>
        p != null && p.Any(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An absent name yields the default tuple, so its null Value cannot be told apart from a
    /// parameter passed as null; HasParam tells them apart.
    /// </summary>
    public static object GetParam(this (string Name, object Value)[] p, string name) =>
        p?.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase)).Value;

    // --- DataRow / słowniki ---
    public static T Get<T>(this DataRow r, string column) =>
        ConvertValue(r[column], typeof(T) == typeof(string) ? (T)(object)"" : default(T));

    /// <summary>
    /// A missing key or a null dictionary gives def; a key holding DBNull also gives def, through
    /// ConvertValue.
    /// </summary>
    public static T Get<T>(this IDictionary<string, object> d, string key, T def = default) =>
        d != null && d.TryGetValue(key, out var v) ? ConvertValue(v, def) : def;

    /// <summary>
    /// Returns the stored value without conversion, so a stored null comes back as null rather than
    /// def.
    /// </summary>
    public static TV Get<TK, TV>(this IDictionary<TK, TV> d, TK key, TV def = default) =>
        d != null && d.TryGetValue(key, out var v) ? v : def;

    // --- DateTime ---
    /// <summary>
    /// Data w formacie Clarion (ERP XL): liczba dni od 28.12.1800
    /// </summary>
    public static int GetClarionDate(this DateTime d) => (int)(d.Date - new DateTime(1800, 12, 28)).TotalDays;

    // --- RTF ---
    /// <summary>
    /// Tekst jako dokument RTF (strona kodowa 1250): znaki sterujące RTF poprzedzone \, końce wierszy jako \par
    /// </summary>
    public static string ToRtf(this string s) =>
        @"{\rtf1\ansi\ansicpg1250\deff0{\fonttbl{\f0 Arial;}}\f0 " +
        (s ?? "").Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}").Replace("\r\n", "\n").Replace("\n", "\\par ") + "}";

    // --- IWSubiektNexo ---
    /// <summary>
    /// Czy tekst jest niepusty i składa się z samych cyfr (null = nie)
    /// </summary>
    public static bool IsDigitsOnly(this string? s) => !string.IsNullOrEmpty(s) && s.All(char.IsAsciiDigit);
}
