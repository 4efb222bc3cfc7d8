namespace ZalleVia;

/// <summary>
/// Para (nazwa, wartość) parametru SelectSQL encji
/// </summary>
public static class SelectSQLParam
{
    /// <summary>
    /// Returns an unnamed tuple: Item1 is the name and Item2 is the value.
    /// </summary>
    public static (string, object) Create(string name, object value) => (name, value);
}
