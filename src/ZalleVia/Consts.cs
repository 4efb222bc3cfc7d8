/*
 * Holds fixed lookup data and names used elsewhere: table id to table name, arrays mapping stored
 * code values to display names, number-name pairs for KSeF lookups, configuration keys,
 * command-line option names, ini keys, option bits and SQL text for the before-import and
 * after-import procedure calls. The lookup helpers return "", -1 or a caller default for unknown
 * input instead of throwing.
 */
namespace ZalleVia;

public static class Consts
{
    /// <summary>
    /// Maps numeric table ids to table names; only the listed ids are known.
    /// </summary>
    public static class Tables
    {
        private static readonly Dictionary<int, string> Nazwy = new()
        {
            { 3, "FAKDETAIL" }, { 4, "FAKHEAD" }, { 24, "KONTAKTY" }, { 25, "KONTRAHENT" }, { 26, "KORESPONDENCJA" },
            { 42, "TOWARY" }, { 52, "ZAMHEAD" }, { 57, "ZASOBY" }, { 81, "EKSPKONF" }, { 82, "EKSPHEAD" }, { 83, "EKSPDETAIL" },
            { 126, "KSEFKONF" }, { 127, "KSEF" }, { 1000, "KONFIMPORT" },
        };

        /// <summary>
        /// Unknown ids give an empty string rather than an exception.
        /// </summary>
        public static string GetTableName(int tableId) => Nazwy.TryGetValue(tableId, out var n) ? n : "";
    }

    public static class FieldValues
    {
        public static class IDFORMYPLATNOSCI
        {
            /// <summary>
            /// The array index is the stored code, and index 0 is an empty placeholder, so the real
            /// names occupy codes 1 to 8.
            /// </summary>
            private static readonly string[] Nazwy = ["", "GOTÓWKA", "CZEK", "PRZELEW", "KREDYT", "INNE", "KARTA", "KOMPENSATA", "PRZEDPŁATA"];

            /// <summary>
            /// Negative or too-large codes give "" rather than an IndexOutOfRangeException.
            /// </summary>
            public static string NAME(int id) => id >= 0 && id < Nazwy.Length ? Nazwy[id] : "";

            public static int GET(string name, int def)
            {
                // The name is trimmed and compared ignoring case, and the empty entry at index 0
                // is skipped, so GET(" przelew ", 0) finds index 3.
                var i = Array.FindIndex(Nazwy, n => n.Length > 0 && n.Equals(name?.Trim(), StringComparison.OrdinalIgnoreCase));
                // FindIndex returns -1 when nothing matches, including a null name, and the
                // caller's default is returned then; GET("abc", 5) returns 5.
                return i > 0 ? i : def;
            }
        }

        public static class IDTRANSPORTU
        {
            /// <summary>
            /// Codes run from 0 here, and unlike the payment names above there is no placeholder
            /// entry.
            /// </summary>
            private static readonly string[] Nazwy = ["Odbiór własny", "Nasz transport", "Kurier - dostawcy", "Inny", "Kurier - odbiorcy"];

            public static string NAME(int id) => id >= 0 && id < Nazwy.Length ? Nazwy[id] : "";
        }

        public static class POLADODATKOWE
        {
            public static class LOKALIZACJA
            {
                // lokalizacja pola dodatkowego -> tabela (0 kontrahenci, 1 kontakty, 2 towary, 3 zamówienia, 4 faktury)
                private static readonly int[] Tabele = [25, 24, 42, 52, 4];

                /// <summary>
                /// Returns -1 outside 0..4; TableId(3) gives 52, for which GetTableName returns
                /// "ZAMHEAD".
                /// </summary>
                public static int TableId(int lokalizacja) => lokalizacja >= 0 && lokalizacja < Tabele.Length ? Tabele[lokalizacja] : -1;
            }
        }

        // --- KSeF (QuabeRa) ---
        public static class KSEF
        {
            /// <summary>Typ identyfikatora nabywcy / podmiotu trzeciego (KSEF.KUPUJACYIDENTTYPE, INNYIDENTTYPE)</summary>
            public class IDENTTYPE : Lookup<IDENTTYPE>
            {
                /// <summary>
                /// Number-name pairs are passed to the Lookup base with consecutive numbers
                /// starting at 0.
                /// </summary>
                public IDENTTYPE() : base((0, "None"), (1, "Nip"), (2, "VatUe"), (3, "Other"), (4, "InternalId")) { }
            }

            /// <summary>Rodzaj faktury (KSEF.IDRODZAJ)</summary>
            public class IDRODZAJ : Lookup<IDRODZAJ>
            {
                /// <summary>
                /// Twelve pairs numbered 0 to 11 without gaps.
                /// </summary>
                public IDRODZAJ() : base((0, "Vat"), (1, "Zal"), (2, "Kor"), (3, "Roz"), (4, "Upr"), (5, "KorZal"), (6, "KorRoz"),
                    (7, "VatPef"), (8, "VatPefSp"), (9, "KorPef"), (10, "VatRr"), (11, "KorVatRr")) { }
            }

            /// <summary>Schemat dokumentu (KSEF.IDFORMAT, formCode.systemCode)</summary>
            public class IDFORMAT : Lookup<IDFORMAT>
            {
                /// <summary>
                /// The names include the schema variant in parentheses, for example "FA (3)" for
                /// number 1.
                /// </summary>
                public IDFORMAT() : base((0, "FA (2)"), (1, "FA (3)"), (2, "PEF (3)"), (3, "PEF_KOR (3)"), (4, "FA_RR (1)")) { }
            }
        }

        /// <summary>
        /// Holds key names for settings stored as KLUCZ=wartość lines.
        /// </summary>
        public static class KSEFKONF
        {
            /// <summary>Klucze wierszy KLUCZ=wartość w KSEFKONF.DODATKOWE</summary>
            public static class DODATKOWE
            {
                public const string DATAOD = "DATAOD";                  // dokumenty od dnia (yyyy-MM-dd)
                public const string ZAKUP = "ZAKUP";                    // 1 - pobieraj dokumenty zakupu
                public const string SPRZEDAZ = "SPRZEDAZ";              // 1 - pobieraj dokumenty sprzedaży
                public const string INNE = "INNE";                      // 1 - pobieraj dokumenty innych (podmiot trzeci)
                public const string XML = "XML";                        // 1 - pobieraj pliki xml
                public const string XML2PDF = "XML2PDF";                // polecenie konwersji xml (stdin) do pdf (stdout); $Qrlink$, $Numerksef$
                public const string XML2HTML = "XML2HTML";              // 1 - twórz html
                public const string KONTRAHENCI_ROZPOZNAJ = "KONTRAHENCI_ROZPOZNAJ";
                public const string KONTRAHENCI_ROZPOZNAJ_BRAK = "KONTRAHENCI_ROZPOZNAJ_BRAK"; // indeks BRAK
                public const string ODBIORCY_ROZPOZNAJ = "ODBIORCY_ROZPOZNAJ";
                public const string ODBIORCY_ROZPOZNAJ_BRAK = "ODBIORCY_ROZPOZNAJ_BRAK";       // indeks BRAK
                public const string PARAGONY_ROZPOZNAJ = "PARAGONY_ROZPOZNAJ";
                /// <summary>
                /// Unlike the keys above it, this one holds a text value, not a 1 flag.
                /// </summary>
                public const string PARAGONY_KONTRAHENT = "PARAGONY_KONTRAHENT"; // SKROTNAZWY kontrahenta detalicznego

                /// <summary>Postępowanie z nierozpoznanymi: 0 - nie zapisuj, 1 - kontrahent detaliczny (tylko paragony),
                /// 2 - ostatnio rozpoznany wg NIP, 3 - ostatnio rozpoznany wg nazwy</summary>
                public static readonly string[] BRAK = ["nie zapisuj", "kontrahent detaliczny", "ostatnio rozpoznany wg NIP", "ostatnio rozpoznany wg nazwy"];
            }
        }
    }

    /// <summary>
    /// Names of command-line options as plain lowercase strings; HELP and POMOC are two separate
    /// names.
    /// </summary>
    public static class CmdLineArgs
    {
        public const string HELP = "help";
        public const string POMOC = "pomoc";
        public const string DBHOST = "dbhost";
        public const string DBPATH = "dbpath";
        public const string DBFILE = "dbfile";
        public const string INIPATH = "inipath";
        public const string NOCLOSE = "noclose";
        public const string LOGLEVEL = "loglevel";
        public const string TEST = "test";
        public const string PRETEST = "pretest";
        public const string ZWZADANIA_ID = "zwzadania_id";
        public const string KSEFKONF_ID = "ksefkonf_id";
        public const string KONFIMPORT_ID = "konfimport_id";
        public const string BZMOFF = "bzmoff";
        public const string EKSPKONF_ID = "ekspkonf_id";
    }

    public static class MilaFenIni
    {
        public const string NAME = "MilaFen.ini";
        public const string SQLHOST = "SQLHOST";
        public const string SQLPATH = "SQLPATH";
        public const string SQLDATABASE = "SQLDATABASE";
    }

    /// <summary>
    /// Eksport do systemów zewnętrznych (EKSPKONF)
    /// </summary>
    public static class EW
    {
        // bity EKSPKONF.OPCJE: powiadomienie autora zlecenia eksportu (SP_DODAJWIADOMOSC)
        public const int EKSPKONF_OPCJE_POWIAD_AUTORA_BLAD = 1;
        /// <summary>
        /// This is a separate bit from the one above, so an OPCJE value of 3 requests notification
        /// in both cases.
        /// </summary>
        public const int EKSPKONF_OPCJE_POWIAD_AUTORA_OSTRZ = 2;
    }

    /// <summary>
    /// Procedury MilaFen wywoływane przed i po imporcie (etap 0 - cały import, dalej kroki importu); ORESULT z bitem 0 = pomiń import
    /// </summary>
    public static class BeforeAfterImport
    {
        /// <summary>
        /// The procedure names are interpolated into the SQL built below.
        /// </summary>
        public const string C_BEFORE = "BEFOREIMPORT";
        public const string C_AFTER = "AFTERIMPORT";

        public static string BeforeImportSQL(int etap) => $"SELECT ORESULT, OMESSAGE FROM {C_BEFORE}(@AID, {etap})";
        public static string AfterImportSQL(int etap) => $"SELECT ORESULT, OMESSAGE FROM {C_AFTER}(@AID, {etap})";
    }

    /// <summary>
    /// Systemy zewnętrzne importu (KONFIMPORT.TYPPROGRAMU, IMPEKSP.IDSYSTEMOUT)
    /// </summary>
    public enum CodeFK
    {
        RaksSQL = 10,
    }
}
