/*
 * Replaces $KEYWORD$ markers in text, ignoring case. Each instance holds a keyword dictionary
 * filled first from a default table and then from a specific one, with later entries overwriting
 * earlier values. ReplaceKeywords first refreshes the stored values, then for each keyword asks an
 * optional ISRFunction callback and applies either its answer or the stored value. Numeracja uses
 * this, as the callback, to build correspondence numbers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ZalleVia.Interfaces;

namespace ZalleVia;

/// <summary>
/// Serwis podmiany znacznków na wartości w tekstach
/// </summary>
public class StringReplacer
{
    public class definicjeStalych
    {
        /// <summary>
        /// Data aktualna - system
        /// </summary>
        public const string C_SR_DATA = "$DATA$";
        public const string C_SR_DATA_FORMAT = "yyyy.MM.dd";

        /// <summary>
        /// Czas aktualny - system
        /// </summary>
        public const string C_SR_CZAS = "$CZAS$";
        public const string C_SR_CZAS_FORMAT = "hh:mm";

        /// <summary>
        /// Operator - system
        /// </summary>
        public const string C_SR_OPERATOR = "$OPERATOR$";

        /// <summary>
        /// Operator - inicjaly - system
        /// </summary>
        public const string C_SR_OPERATOR_INICJ = "$OPER_INICJ$";

        /// <summary>
        /// Rok aktualny 4 cyfry
        /// </summary>
        public const string C_SR_YYYY = "$YYYY$";

        /// <summary>
        /// Rok aktualny 2 cyfry
        /// </summary>
        public const string C_SR_YY = "$YY$";

        /// <summary>
        /// Miesiac aktualny
        /// </summary>
        public const string C_SR_MM = "$MM$";

        /// <summary>
        /// Dzien aktualny
        /// </summary>
        public const string C_SR_DD = "$DD$";

        /// <summary>
        /// Godzina aktualna
        /// </summary>
        public const string C_SR_HH = "$HH$";

        /// <summary>
        /// Minuta aktualna
        /// </summary>
        public const string C_SR_NN = "$NN$";

        /// <summary>
        /// Sekunda aktualna
        /// </summary>
        public const string C_SR_SS = "$SS$";

        /// <summary>
        /// Wlasna firma - nazwa
        /// </summary>
        public const string C_SR_WLASC_NAZWA = "$WLASC_NAZWA$";

        /// <summary>
        /// Wlasna firma - skrot nazwy
        /// </summary>
        public const string C_SR_WLASC_SKROT = "$WLASC_SKROT$";

        /// <summary>
        /// Wlasna firma - kod pocztowy
        /// </summary>
        public const string C_SR_WLASC_KOD = "$WLASC_KOD$";

        /// <summary>
        /// Wlasna firma - miasto
        /// </summary>
        public const string C_SR_WLASC_MIASTO = "$WLASC_MIASTO$";

        /// <summary>
        /// Wlasna firma - adres
        /// </summary>
        public const string C_SR_WLASC_ADRES = "$WLASC_ADRES$";

        /// <summary>
        /// Wlasna firma - telefon
        /// </summary>
        public const string C_SR_WLASC_TELEFON = "$WLASC_TELEFON$";

        /// <summary>
        /// Wlasna firma - adres WWW
        /// </summary>
        public const string C_SR_WLASC_WWW = "$WLASC_WWW$";

        /// <summary>
        /// Wlasna firma - uzupełnienie pełnej nazwy 1
        /// </summary>
        public const string C_SR_WLASC_PELN1 = "$WLASC_PELN1$";

        /// <summary>
        /// Wlasna firma - uzupełnienie pełnej nazwy 2
        /// </summary>
        public const string C_SR_WLASC_PELN2 = "$WLASC_PELN2$";

        /// <summary>
        /// Wlasna firma - rachunek bankowy
        /// </summary>
        public const string C_SR_WLASC_BANK = "$WLASC_BANK$";

        /// <summary>
        /// Sufiks bazy danych - suffix
        /// </summary>
        public const string C_SR_SUFIX_BAZY = "$SUFIX_BAZY$";

        /// <summary>
        /// Tabulacja
        /// </summary>
        public const string C_SR_TAB = "$TAB$";

        /// <summary>
        /// Dodatkowe dane operatora do wydruków
        /// </summary>
        public const string C_SR_OPERATOR_DANE = "$OPER_DANE$";
        /// <summary>
        /// Used only by the correspondence table; Numeracja resolves them when the table id is 26.
        /// </summary>
        public const string C_SR_K_NR = "$NR$";
        public const string C_SR_K_LP = "$LP$";
    }

    /// <summary>
    /// Descriptions here become the keywords' initial values. EvaluateDefaults then overwrites them
    /// on every ReplaceKeywords call.
    /// </summary>
    public static readonly TSRInfo[] C_SR_DEFAULT_INFO =
{
            new TSRInfo(definicjeStalych.C_SR_DATA, "aktualna data"),
            new TSRInfo(definicjeStalych.C_SR_CZAS, "aktualny czas"),
            new TSRInfo(definicjeStalych.C_SR_OPERATOR, "zalogowany operator"),
            new TSRInfo(definicjeStalych.C_SR_OPERATOR_INICJ, "zalogowany operator - inicjały"),
            new TSRInfo(definicjeStalych.C_SR_OPERATOR_DANE, "Dodatkowe dane operatora"),
            new TSRInfo(definicjeStalych.C_SR_YYYY, "aktualny rok - 4 cyfry"),
            new TSRInfo(definicjeStalych.C_SR_YY, "aktualny rok - 2 cyfry"),
            new TSRInfo(definicjeStalych.C_SR_MM, "aktualny miesiąc"),
            new TSRInfo(definicjeStalych.C_SR_DD, "aktualny dzień"),
            new TSRInfo(definicjeStalych.C_SR_HH, "aktualna godzina"),
            new TSRInfo(definicjeStalych.C_SR_NN, "aktualna minuta"),
            new TSRInfo(definicjeStalych.C_SR_SS, "aktualna sekunda"),
            new TSRInfo(definicjeStalych.C_SR_SUFIX_BAZY, "Sufix bazy danych")
        };

    /// <summary>
    /// Passed together with the defaults when building correspondence numbers.
    /// </summary>
    public static readonly TSRInfo[] C_SR_KORESPONDENCJA_NUMER_INFO =
    {
            new TSRInfo(definicjeStalych.C_SR_K_NR, "numer (liczbowy) korespondencji"),
            new TSRInfo(definicjeStalych.C_SR_K_LP, "numer kolejny korespondencji seryjnej")
        };

    public class TSRInfo
    {
        public string Keyword { get; set; }     // słowo-klucz
        public string Description { get; set; } // opis słowa

        public TSRInfo(string keyword, string description)
        {
            this.Keyword = keyword;
            this.Description = description;
        }
    }
    /// <summary>
    /// A mutable holder, so EvaluateDefaults can change values while iterating the dictionary
    /// without modifying the dictionary itself, which would throw during enumeration.
    /// </summary>
    public class TSRObject
    {
        public string Value { get; set; }  // wartość, która ma zastąpić słowo-klucz

        public TSRObject(string value)
        {
            this.Value = value;
        }
    }
    /// <summary>
    /// Maps each keyword to its current replacement value.
    /// </summary>
    private Dictionary<string, TSRObject> fKeywordList;  // lista wszystkich słów-kluczy plus wartości

    /// <summary>
    /// Defaults are added first, so a keyword repeated in aSRInfoArray ends with that array's
    /// description.
    /// </summary>
    public StringReplacer(TSRInfo[] aSRInfoArray, TSRInfo[] aSRDefaultInfoArray)
    {
        fKeywordList = new Dictionary<string, TSRObject>();

        AddKeywords(aSRDefaultInfoArray);
        AddKeywords(aSRInfoArray);
    }

    /// <summary>
    /// A repeated keyword overwrites the stored value instead of throwing. A null array throws
    /// NullReferenceException on Length.
    /// </summary>
    public void AddKeywords(TSRInfo[] aSRInfoArray)
    {
        void Dodaj(string aKeyword, string aDescription)
        {
            if (fKeywordList.ContainsKey(aKeyword))
            {
                fKeywordList[aKeyword].Value = aDescription;
                return;
            }
            fKeywordList.Add(aKeyword, new TSRObject(aDescription));
        }
        // An empty array, or one whose first keyword is null or empty, is skipped entirely, even
        // if later entries are valid.
        if (aSRInfoArray.Length == 0 || String.IsNullOrEmpty(aSRInfoArray[0].Keyword)) return;

        foreach (TSRInfo info in aSRInfoArray)
        {
            Dodaj(info.Keyword, info.Description);
        }
    }


    public delegate string TSRFunction(string keyword);

    /// <summary>
    /// Each keyword follows three rules. If the callback returns "", every occurrence is deleted.
    /// If it returns a non-empty value other than the keyword, that value is used. Otherwise the
    /// stored value is used when non-empty, and the keyword stays in the text when it is empty.
    /// Example: with "$MM$-$NR$" in month 3 and a callback giving "15" for $NR$ and the keyword
    /// itself for $MM$, the result is "03-15". The callback receives the partly replaced text.
    /// </summary>
    public string ReplaceKeywords(string aString, ISRFunction SRFunction = null, int tableId = -1, IDbTransaction t = null)
    {
        string res = aString;
        EvaluateDefaults();
        foreach (KeyValuePair<string, TSRObject> kv in fKeywordList)
        {
            // String.Replace throws ArgumentException on an empty oldValue, so empty keys are
            // skipped.
            if (String.IsNullOrEmpty(kv.Key)) continue;
            string replValue = null;
            if (SRFunction != null)
            {
                replValue = SRFunction.SRFunction(tableId, res, kv.Key, t);
            }

            if (replValue == "")  // wymuszenie usuniecia wystapienia slowa kluczowego slowa
            {
                res = res.Replace(kv.Key, replValue, StringComparison.OrdinalIgnoreCase);
            }
            else if (!String.IsNullOrEmpty(replValue) && replValue != kv.Key)
            {
                res = res.Replace(kv.Key, replValue, StringComparison.OrdinalIgnoreCase);
            }
            else if (!String.IsNullOrEmpty(kv.Value.Value))
            {
                res = res.Replace(kv.Key, kv.Value.Value, StringComparison.OrdinalIgnoreCase);
            }
        }
        return res;
    }

    /// <summary>
    /// Keywords containing '#' keep their stored value. Every other keyword gets the current date
    /// or time part, or an empty string, so descriptions from the tables do not survive as values.
    /// $YY$ is the year minus 2000 without padding, so last digits below 10 give one digit.
    /// </summary>
    public void EvaluateDefaults()
    {
        foreach (KeyValuePair<string, TSRObject> kv in fKeywordList)
        {
            if (kv.Key.Contains("#")) continue;
            string val = kv.Key switch
            {
                definicjeStalych.C_SR_DATA => DateTime.Now.ToString("yyyy-MM-dd"),
                definicjeStalych.C_SR_CZAS => DateTime.Now.ToString("HH:mm:ss"),
                definicjeStalych.C_SR_YYYY => DateTime.Now.Year.ToString(),
                definicjeStalych.C_SR_YY => (DateTime.Now.Year - 2000).ToString(),
                definicjeStalych.C_SR_MM => DateTime.Now.Month.ToString("00"),
                definicjeStalych.C_SR_DD => DateTime.Now.Day.ToString("00"),
                definicjeStalych.C_SR_HH => DateTime.Now.Hour.ToString("00"),
                definicjeStalych.C_SR_NN => DateTime.Now.Minute.ToString("00"),
                definicjeStalych.C_SR_SS => DateTime.Now.Second.ToString("00"),
                _ => string.Empty
            };
            kv.Value.Value = val;
        }
    }
}
