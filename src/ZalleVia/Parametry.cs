/*
 * Resolves named settings from the PARAMETRY table. The constructor collects every Parametr
 * definition held in a static field of DefinicjeParametrow into P, keyed by name. GetValue needs
 * such a definition; it picks the value column by the definition's kind and prefers rows for the
 * given operator and then replica over the -1 rows. An empty result falls back to the definition's
 * default. Results are cached per name, operator and replica, but a database error returns the
 * default without caching it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace ZalleVia
{
    public class Parametry
    {
        /// <summary>
        /// Used for every query, for transactions and for the optional logger L.
        /// </summary>
        private readonly MilaFenDb _db;
        /// <summary>
        /// Definitions by name, filled once in the constructor; GetValue throws for any name not
        /// found here.
        /// </summary>
        public Dictionary<string, Parametr> P { get; } = new Dictionary<string, Parametr>();

        /// <summary>
        /// Nothing here removes entries, so a value read once is returned for the life of this
        /// instance, even if the table changes.
        /// </summary>
        private readonly Dictionary<string, object> _cache = new Dictionary<string, object>();

        /// <summary>
        /// A null db is rejected at once, before the definitions are loaded.
        /// </summary>
        public Parametry(MilaFenDb db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            PrzypisanieParametrow();
        }

        /// <summary>
        /// Pobiera wartość parametru. Priorytet dla wyszukiwania w bazie w sekcji parametry po modelu IDR=-1 ID=aIdOperatora
        /// po tym modelu IDR=aIdRepKopie ID=-1 po tym modelu IDR=-1 ID=-1
        /// ostatelnie wartość domyślna
        /// </summary>
        /// <param name="t">Aktywna transakcja (opcjonalnie).</param>
        /// <param name="aIdOperatora">ID operatora (domyśnie -1)</param>
        /// <param name="aIdRepKopie">ID replikacji (domyśnie -1)</param>
        /// <returns></returns>
        public object GetValue(IDbTransaction t, string aNazwa, int? aIdOperatora = null, int? aIdRepKopie = null)
        {
            // Null or empty names throw before the cache is checked.
            if (string.IsNullOrEmpty(aNazwa))
                throw new ArgumentException("Nazwa parametru nie może być pusta", nameof(aNazwa));

            // 1. Najpierw sprawdzamy cache (dla nazwy, operatora i replikacji)
            var klucz = $"{aNazwa}|{aIdOperatora}|{aIdRepKopie}";
            // The key uses the raw nullable ids, so a call with null and a call with -1 are cached
            // separately ("N||" versus "N|-1|-1") even though both run the same query.
            if (_cache.TryGetValue(klucz, out var cached))
                return cached;

            // 2. Jeśli nie ma w cache, szukamy definicji
            if (!P.TryGetValue(aNazwa, out var def))
                throw new KeyNotFoundException("Brak definicji parametru: " + aNazwa);

            object val = null;
            // Every failure inside this block, from opening the transaction onward, ends in the
            // catch below.
            try
            {
                // Opens its own transaction only when the caller gave none; it is committed and
                // disposed here.
                var transaction = t ?? _db.StartTransaction();
                try
                {
                    // Booleans compare the WARTINTEGER text with "1", so the result is always true
                    // or false and never null, and the definition default is not applied. Rows are
                    // ordered by IDOPERATORA, then IDREPKOPIE, both descending: for operator 5 and
                    // replica 2, the row (5,-1) wins over (-1,2), which wins over (-1,-1). NAME
                    // LIKE '%name' matches any stored name ending in the definition name.
                    if (def.rodzaj == Parametr.pboolean) 
                        val=_db.GetScalar<string>("SELECT FIRST 1 WARTINTEGER FROM PARAMETRY WHERE NAME LIKE @NAZWA AND (IDOPERATORA = @IDOPERATORA OR IDOPERATORA = -1) AND (IDREPKOPIE = @IDREPKOPIE OR IDREPKOPIE = -1) ORDER BY IDOPERATORA DESC, IDREPKOPIE DESC, NAME ", transaction, null,
                            _db.P("NAZWA",$"%{def.nazwa}"),_db.P("IDOPERATORA",aIdOperatora??-1),_db.P("IDREPKOPIE",aIdRepKopie??-1)) == "1";
                    else if (def.rodzaj == Parametr.pboolean || def.rodzaj == Parametr.pinteger)
                        val=_db.GetScalar<string>("SELECT FIRST 1 WARTINTEGER FROM PARAMETRY WHERE NAME LIKE @NAZWA AND (IDOPERATORA = @IDOPERATORA OR IDOPERATORA = -1) AND (IDREPKOPIE = @IDREPKOPIE OR IDREPKOPIE = -1) ORDER BY IDOPERATORA DESC, IDREPKOPIE DESC, NAME ", transaction, null,
                            _db.P("NAZWA",$"%{def.nazwa}"),_db.P("IDOPERATORA",aIdOperatora??-1),_db.P("IDREPKOPIE",aIdRepKopie??-1));
                    else if (def.rodzaj == Parametr.pfloat)
                        val = _db.GetScalar<string>("SELECT FIRST 1 WARTFLOAT FROM PARAMETRY WHERE NAME LIKE @NAZWA AND (IDOPERATORA = @IDOPERATORA OR IDOPERATORA = -1) AND (IDREPKOPIE = @IDREPKOPIE OR IDREPKOPIE = -1) ORDER BY IDOPERATORA DESC, IDREPKOPIE DESC, NAME ", transaction, null,
                            _db.P("NAZWA", $"%{def.nazwa}"), _db.P("IDOPERATORA", aIdOperatora ?? -1), _db.P("IDREPKOPIE", aIdRepKopie ?? -1));
                    else if (def.rodzaj == Parametr.pstring)
                        val = _db.GetScalar<string>("SELECT FIRST 1 WARTSTRING FROM PARAMETRY WHERE NAME LIKE @NAZWA AND (IDOPERATORA = @IDOPERATORA OR IDOPERATORA = -1) AND (IDREPKOPIE = @IDREPKOPIE OR IDREPKOPIE = -1) ORDER BY IDOPERATORA DESC, IDREPKOPIE DESC, NAME ", transaction, null,
                            _db.P("NAZWA", $"%{def.nazwa}"), _db.P("IDOPERATORA", aIdOperatora ?? -1), _db.P("IDREPKOPIE", aIdRepKopie ?? -1));
                    else if (def.rodzaj == Parametr.pblob)
                        val = _db.GetScalar<string>("SELECT FIRST 1 WARTBLOBSTRING FROM PARAMETRY WHERE NAME LIKE @NAZWA AND (IDOPERATORA = @IDOPERATORA OR IDOPERATORA = -1) AND (IDREPKOPIE = @IDREPKOPIE OR IDREPKOPIE = -1) ORDER BY IDOPERATORA DESC, IDREPKOPIE DESC, NAME ", transaction, null,
                            _db.P("NAZWA", $"%{def.nazwa}"), _db.P("IDOPERATORA", aIdOperatora ?? -1), _db.P("IDREPKOPIE", aIdRepKopie ?? -1));
                    else
                        throw new Exception($"Brak obługi pobierania parametrów o rodzaju {def.rodzaj} z bazy dla zdefiniowanego parametru = {def.nazwa}");

                    // Jeśli funkcja zaczęła swoją pracę od siebie, to ją kończymy tutaj
                    if (t == null)
                        transaction.Commit();
                }
                finally
                {
                    // A transaction passed in by the caller is left open for the caller.
                    if (t == null)
                        transaction.Dispose();
                }
                // No row, or a null value, gives the definition default, and that default is then
                // cached like a database value. Integer and float values come back as the string
                // read, while defaults keep their own type.
                if (val == null || val== DBNull.Value)
                    val=def.def; // jak nie ma wartości zwracamy domyślna wartość
            }
            catch (Exception ex)
            {
                // Logowanie błędu dostępu do DB
                _db.L?.Warning("Błąd przy pobieraniu parametru '" + aNazwa + "' z bazy: "+ex.Message);
                // This also catches the exception for an unsupported kind, so such a parameter
                // yields its default after a warning. Because nothing is cached here, the next
                // call queries again.
                return def.def; // Zwracamy domyślną w razie błędu połączenia (bez zapisu w cache)
            }

            // Zapisujemy w cache na przyszłość
            _cache[klucz] = val;

            // Boolean values are returned as bool; the other kinds return the string read or the
            // definition default.
            return val;
        }

        /// <summary>
        /// Fills P by reflection from the public static fields of DefinicjeParametrow whose type is
        /// exactly Parametr; the const name strings are skipped by that type filter.
        /// </summary>
        private void PrzypisanieParametrow()
        {
            // LINQ: Znajdź wszystkie publiczne, statyczne POLA (FieldInfo)
            // typu 'Parametr', które znajdują się wewnątrz klasy DefinicjeParametrow
            var parametryDefs = typeof(DefinicjeParametrow)
                .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                .Where(f => f.FieldType == typeof(Parametr));

            // If two definitions share a name, the one enumerated last replaces the earlier one in
            // P.
            foreach (var field in parametryDefs)
            {
                // Pobierz wartość ze statycznego pola (nie tworzymy instancji DefinicjeParametrow)
                var def = (Parametr)field.GetValue(null);

                // Sprawdź czy obiekt nie jest null oraz czy nazwa nie jest pusta
                if (def != null && !string.IsNullOrEmpty(def.nazwa))
                {
                    // Dodaj/Nadpisz w słowniku
                    P[def.nazwa] = def;
                }
            }
        }
        /// <summary>
        /// Each setting is a const name plus a Parametr with that name, a kind and a default. A new
        /// setting must be a public static field of type Parametr to be registered.
        /// </summary>
        public class DefinicjeParametrow
        {
            public const string C_KNF_KSEF_AUTOUKRYWANIE_NIP = "C_KNF_KSEF_AUTOUKRYWANIE_NIP";
            /// <summary>
            /// Blob kinds are read from WARTBLOBSTRING as a string.
            /// </summary>
            public static readonly Parametr P_KNF_KSEF_AUTOUKRYWANIE_NIP = new Parametr() { nazwa = C_KNF_KSEF_AUTOUKRYWANIE_NIP, rodzaj = Parametr.pblob, def = "" };
            public const string C_KNF_NUMERACJA_KORESPONDENCJI = "C_KNF_NUMERACJA_KORESPONDENCJI";
            public static readonly Parametr P_KNF_NUMERACJA_KORESPONDENCJI = new Parametr() { nazwa = C_KNF_NUMERACJA_KORESPONDENCJI, rodzaj = Parametr.pstring, def = "MILAFEN/$NR$/$LP$$YYYY$$MM$$DD$$SUFIX_BAZY$" };
            public const string C_KNF_REPLIKACJA_SUFIKS_BAZY = "C_KNF_REPLIKACJA_SUFIKS_BAZY";
            public static readonly Parametr P_KNF_REPLIKACJA_SUFIKS_BAZY = new Parametr() { nazwa = C_KNF_REPLIKACJA_SUFIKS_BAZY, rodzaj = Parametr.pstring, def = "" };
            public const string C_KNF_WYDRUKI_DANE_OPERATORA = "C_KNF_WYDRUKI_DANE_OPERATORA";
            public static readonly Parametr P_KNF_WYDRUKI_DANE_OPERATORA = new Parametr() { nazwa = C_KNF_WYDRUKI_DANE_OPERATORA, rodzaj = Parametr.pstring, def = "" };
            public const string C_KNF_KORESPONDENCJA_SMS_ADRES = "C_KNF_KORESPONDENCJA_SMS_ADRES";
            public static readonly Parametr P_KNF_KORESPONDENCJA_SMS_ADRES = new Parametr() { nazwa = C_KNF_KORESPONDENCJA_SMS_ADRES, rodzaj = Parametr.pstring, def = "" };
            public const string C_KNF_KORESPONDENCJA_SMS_LOGIN = "C_KNF_KORESPONDENCJA_SMS_LOGIN";
            public static readonly Parametr P_KNF_KORESPONDENCJA_SMS_LOGIN = new Parametr() { nazwa = C_KNF_KORESPONDENCJA_SMS_LOGIN, rodzaj = Parametr.pstring, def = "" };
            public const string C_KNF_KORESPONDENCJA_SMS_HASLO = "C_KNF_KORESPONDENCJA_SMS_HASLO";
            public static readonly Parametr P_KNF_KORESPONDENCJA_SMS_HASLO = new Parametr() { nazwa = C_KNF_KORESPONDENCJA_SMS_HASLO, rodzaj = Parametr.pstring, def = "" };
            public const string C_KNF_KORESPONDENCJA_SMS_NUMER = "C_KNF_KORESPONDENCJA_SMS_NUMER";
            public static readonly Parametr P_KNF_KORESPONDENCJA_SMS_NUMER = new Parametr() { nazwa = C_KNF_KORESPONDENCJA_SMS_NUMER, rodzaj = Parametr.pstring, def = "" };
            public const string C_KNF_KORESPONDENCJA_SMS_IDOPERATORA = "C_KNF_KORESPONDENCJA_SMS_IDOPERATORA";
            /// <summary>
            /// Integer defaults are boxed ints, while values found in the table come back as
            /// strings, so callers may receive either type.
            /// </summary>
            public static readonly Parametr P_KNF_KORESPONDENCJA_SMS_IDOPERATORA = new Parametr() { nazwa = C_KNF_KORESPONDENCJA_SMS_IDOPERATORA, rodzaj = Parametr.pinteger, def =-1 };
            public const string C_KNF_KORESPONDENCJA_SMS_WAZNOSC = "C_KNF_KORESPONDENCJA_SMS_WAZNOSC";
            public static readonly Parametr P_KNF_KORESPONDENCJA_SMS_WAZNOSC = new Parametr() { nazwa = C_KNF_KORESPONDENCJA_SMS_WAZNOSC, rodzaj = Parametr.pinteger, def = 240 };
            public const string C_KNF_KORESPONDENCJA_SMS_LIMIT = "C_KNF_KORESPONDENCJA_SMS_LIMIT";
            public static readonly Parametr P_KNF_KORESPONDENCJA_SMS_LIMIT = new Parametr() { nazwa = C_KNF_KORESPONDENCJA_SMS_LIMIT, rodzaj = Parametr.pinteger, def = 100 };
            public const string C_KNF_KORESPONDENCJA_SMS_PRZERWA = "C_KNF_KORESPONDENCJA_SMS_PRZERWA";
            public static readonly Parametr P_KNF_KORESPONDENCJA_SMS_PRZERWA = new Parametr() { nazwa = C_KNF_KORESPONDENCJA_SMS_PRZERWA, rodzaj = Parametr.pinteger, def = 500 };
            public const string C_KNF_KORESPONDENCJA_SMS_DNI_WSTECZ = "C_KNF_KORESPONDENCJA_SMS_DNI_WSTECZ";
            public static readonly Parametr P_KNF_KORESPONDENCJA_SMS_DNI_WSTECZ = new Parametr() { nazwa = C_KNF_KORESPONDENCJA_SMS_DNI_WSTECZ, rodzaj = Parametr.pinteger, def = 7 };
            public const string C_KNF_GRUPA_ADMIN = "C_KNF_GRUPA_ADMIN";
            public static readonly Parametr P_KNF_GRUPA_ADMIN = new Parametr() { nazwa = C_KNF_GRUPA_ADMIN, rodzaj = Parametr.pinteger, def = -1 };
            public const string C_KNF_GONETUPDATE_APLIKACJA = "C_KNF_GONETUPDATE_APLIKACJA";
            /// <summary>
            /// Boolean reads never come back null, so this default is used only when the database
            /// read fails.
            /// </summary>
            public static readonly Parametr P_KNF_GONETUPDATE_APLIKACJA = new Parametr() { nazwa = C_KNF_GONETUPDATE_APLIKACJA, rodzaj = Parametr.pboolean, def = false };
            public const string C_KNF_GONETUPDATE_BAZA = "C_KNF_GONETUPDATE_BAZA";
            public static readonly Parametr P_KNF_GONETUPDATE_BAZA = new Parametr() { nazwa = C_KNF_GONETUPDATE_BAZA, rodzaj = Parametr.pboolean, def = false };
            public const string C_KNF_KORESPONDENCJA_ARC_PO_WYS = "C_KNF_KORESPONDENCJA_ARC_PO_WYS";
            public static readonly Parametr P_KNF_KORESPONDENCJA_ARC_PO_WYS = new Parametr() { nazwa = C_KNF_KORESPONDENCJA_ARC_PO_WYS, rodzaj = Parametr.pboolean, def = false };
            public const string C_KNF_ZDJECIA_WYMIAR_MAX = "C_KNF_ZDJECIA_WYMIAR_MAX";
            /// <summary>
            /// Like every integer default here, this value is returned as is when no row exists or
            /// the read fails.
            /// </summary>
            public static readonly Parametr P_KNF_ZDJECIA_WYMIAR_MAX = new Parametr() { nazwa = C_KNF_ZDJECIA_WYMIAR_MAX, rodzaj = Parametr.pinteger, def = 1000 };
            public const string C_KNF_ZDJECIA_JAKOSC_JPG = "C_KNF_ZDJECIA_JAKOSC_JPG";
            public static readonly Parametr P_KNF_ZDJECIA_JAKOSC_JPG = new Parametr() { nazwa = C_KNF_ZDJECIA_JAKOSC_JPG, rodzaj = Parametr.pinteger, def = 85 };
            public const string C_KNF_ZDJECIA_POLE_LINK = "C_KNF_ZDJECIA_POLE_LINK";
            /// <summary>
            /// An empty-string default is cached and returned when no row exists.
            /// </summary>
            public static readonly Parametr P_KNF_ZDJECIA_POLE_LINK = new Parametr() { nazwa = C_KNF_ZDJECIA_POLE_LINK, rodzaj = Parametr.pstring, def = "" };
            public const string C_KNF_ZDJECIA_POLE_AKTUALIZUJ = "C_KNF_ZDJECIA_POLE_AKTUALIZUJ";
            public static readonly Parametr P_KNF_ZDJECIA_POLE_AKTUALIZUJ = new Parametr() { nazwa = C_KNF_ZDJECIA_POLE_AKTUALIZUJ, rodzaj = Parametr.pstring, def = "" };

        }
    }
}
