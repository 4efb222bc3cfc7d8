/*
 * Loads the definitions of user extra fields and keeps them grouped by table name in a static
 * registry that AddField fills.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZalleVia.Entities
{
    /// <summary>
    /// Definicja pola dodatkowego (USERn) użytkownika w tabeli wskazanej przez lokalizację
    /// </summary>
    [Table("POLADODATKOWE")]
    public class Poledodatkowe : DbEntity
    {
        public override int TableId => 0;
        public override string TableName => "POLADODATKOWE";

        public string Nazwa { get => GetValue<string>("Nazwa"); set => SetValue("Nazwa", value); }
        public string Opis { get => GetValue<string>("Opis"); set => SetValue("Opis", value); }
        public int Lokalizacja { get => GetValue<int>("Lokalizacja"); set => SetValue("Lokalizacja", value); }

        /// <summary>
        /// The POLA value is pasted into the SQL text rather than bound, and it is compared with
        /// UPPER(NAZWA), so the caller must pass a ready list of uppercase quoted names such as
        /// 'USER1','USER2'.
        /// </summary>
        public override string SelectSQL(params (string Name, object Value)[] p) => $@"
SELECT ID, NAZWA, OPIS, LOKALIZACJA FROM POLADODATKOWE
WHERE 0=0
{(p.HasParam("ID") ? "AND ID = @ID" : "")}
{(p.HasParam("POLA") ? $"AND UPPER(NAZWA) IN ({p.GetParam("POLA")})" : "")}
ORDER BY ID";

        /// <summary>
        /// Only Nazwa and Opis are copied, so Id and Lokalizacja are lost in the conversion.
        /// </summary>
        public static explicit operator DynamicField(Poledodatkowe p) => new DynamicField(p.Nazwa, p.Opis);
    }

    public record DynamicField(string Nazwa, string Opis);

    /// <summary>
    /// Pola dodatkowe zdefiniowane dla tabel
    /// </summary>
    public static class DynamicFields
    {
        /// <summary>
        /// This is a shared static registry keyed by table name with case ignored, so "towary" and
        /// "TOWARY" reach the same list.
        /// </summary>
        public static readonly Dictionary<string, List<DynamicField>> Pola = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The list is created on first use, and fields are appended without a check, so adding the
        /// same field twice stores it twice.
        /// </summary>
        public static void AddField(string tableName, DynamicField f)
        {
            if (!Pola.TryGetValue(tableName, out var lista))
                Pola[tableName] = lista = new List<DynamicField>();
            lista.Add(f);
        }
    }
}
