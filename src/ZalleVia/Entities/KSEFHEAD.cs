/*
 * Maps rows of the KSEFHEAD table to an entity and fills its columns from an XML document. Column
 * values live in the base class's _data store, which the properties reach through GetValue and
 * SetValue. The constructor seeds each column with a default: empty strings, zero amounts, -1
 * codes, or the same date that NoDate holds. CzytajXml loads the bytes and assigns each property,
 * either straight from an XPath or through a private static helper that picks fallbacks, takes the
 * earliest or latest date, sums fields or joins repeated values. One step depends on order:
 * Okresdo must be set before DataSprzedazy runs, because that helper falls back to it.
 */
using ZalleVia.Entities;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalleVia.Entities
{
    [Table("KSEFHEAD")]
    public class Ksefhead : DbEntity
    {
        /// <summary>
        /// Defaults are written first and ResetModifiedColumns runs after them, so the reset sees
        /// the seeded values already in place.
        /// </summary>
        public Ksefhead()
        {
            InitAutoDefaultValues();
            ResetModifiedColumns();
        }
        /// <summary>
        /// Keys are the upper-case column names; the -1 codes are the same value the code helpers
        /// below return when no known code is found.
        /// </summary>
        private void InitAutoDefaultValues()
        {
            _data["WERSJAPARSERA"] = 0;
            _data["NIPKONTR"] = String.Empty;
            _data["SERIA"] = String.Empty;
            // This date equals NoDate; the helpers treat any date not later than it as absent.
            _data["DATASPRZEDAZY"] = new DateTime(1899, 12, 30);
            _data["OKRESOD"] = new DateTime(1899, 12, 30);
            _data["OKRESDO"] = new DateTime(1899, 12, 30);
            _data["TERMINPLATNOSCI"] = new DateTime(1899, 12, 30);
            _data["FORMAPLATNOSCI"] = -1;
            _data["ZAPLACONO"] = -1;
            _data["DATAZAPLATY"] = new DateTime(1899, 12, 30);
            _data["RACHUNEK"] = String.Empty;
            _data["MPP"] = -1;
            _data["NETTO23"] = Decimal.Zero;
            _data["VAT23"] = Decimal.Zero;
            _data["NETTO8"] = Decimal.Zero;
            _data["VAT8"] = Decimal.Zero;
            _data["NETTO5"] = Decimal.Zero;
            _data["VAT5"] = Decimal.Zero;
            _data["NETTOZW"] = Decimal.Zero;
            _data["NETTOINNE"] = Decimal.Zero;
            _data["VATINNE"] = Decimal.Zero;
            _data["SYSTEMINFO"] = String.Empty;
            _data["NUMERKSEFKOR"] = String.Empty;
            _data["NUMERFVKOR"] = String.Empty;
            _data["DATAFVKOR"] = new DateTime(1899, 12, 30);
            _data["PRZYCZYNAKOREKTY"] = String.Empty;
            _data["NUMERKSEFZAL"] = String.Empty;
            _data["NRZAMOWIENIA"] = String.Empty;
            _data["NRUMOWY"] = String.Empty;
            _data["WZ"] = String.Empty;
            _data["LICZBAWIERSZY"] = 0;
            _data["DODATKOWYOPIS"] = String.Empty;
        }

        /// <summary>
        /// Each property passes its own name to GetValue and SetValue; Required and MaxLength state
        /// the column limits, and Dodatkowyopis has no length limit.
        /// </summary>
        [Column("WERSJAPARSERA")]
        [Required()]
        public int Wersjaparsera { get => GetValue<int>("Wersjaparsera"); set => SetValue("Wersjaparsera", value); }
        [Column("NIPKONTR")]
        [Required()]
        [MaxLength(50)]
        public string Nipkontr { get => GetValue<string>("Nipkontr"); set => SetValue("Nipkontr", value); }
        [Column("SERIA")]
        [Required()]
        [MaxLength(100)]
        public string Seria { get => GetValue<string>("Seria"); set => SetValue("Seria", value); }
        [Column("DATASPRZEDAZY")]
        [Required()]
        public DateTime Datasprzedazy { get => GetValue<DateTime>("Datasprzedazy"); set => SetValue("Datasprzedazy", value); }
        [Column("OKRESOD")]
        [Required()]
        public DateTime Okresod { get => GetValue<DateTime>("Okresod"); set => SetValue("Okresod", value); }
        [Column("OKRESDO")]
        [Required()]
        public DateTime Okresdo { get => GetValue<DateTime>("Okresdo"); set => SetValue("Okresdo", value); }
        [Column("TERMINPLATNOSCI")]
        [Required()]
        public DateTime Terminplatnosci { get => GetValue<DateTime>("Terminplatnosci"); set => SetValue("Terminplatnosci", value); }
        [Column("FORMAPLATNOSCI")]
        [Required()]
        public int Formaplatnosci { get => GetValue<int>("Formaplatnosci"); set => SetValue("Formaplatnosci", value); }
        [Column("ZAPLACONO")]
        [Required()]
        public int Zaplacono { get => GetValue<int>("Zaplacono"); set => SetValue("Zaplacono", value); }
        [Column("DATAZAPLATY")]
        [Required()]
        public DateTime Datazaplaty { get => GetValue<DateTime>("Datazaplaty"); set => SetValue("Datazaplaty", value); }
        [Column("RACHUNEK")]
        [Required()]
        [MaxLength(50)]
        public string Rachunek { get => GetValue<string>("Rachunek"); set => SetValue("Rachunek", value); }
        [Column("MPP")]
        [Required()]
        public int Mpp { get => GetValue<int>("Mpp"); set => SetValue("Mpp", value); }
        [Column("NETTO23")]
        [Required()]
        public decimal Netto23 { get => GetValue<decimal>("Netto23"); set => SetValue("Netto23", value); }
        [Column("VAT23")]
        [Required()]
        public decimal Vat23 { get => GetValue<decimal>("Vat23"); set => SetValue("Vat23", value); }
        [Column("NETTO8")]
        [Required()]
        public decimal Netto8 { get => GetValue<decimal>("Netto8"); set => SetValue("Netto8", value); }
        [Column("VAT8")]
        [Required()]
        public decimal Vat8 { get => GetValue<decimal>("Vat8"); set => SetValue("Vat8", value); }
        [Column("NETTO5")]
        [Required()]
        public decimal Netto5 { get => GetValue<decimal>("Netto5"); set => SetValue("Netto5", value); }
        [Column("VAT5")]
        [Required()]
        public decimal Vat5 { get => GetValue<decimal>("Vat5"); set => SetValue("Vat5", value); }
        [Column("NETTOZW")]
        [Required()]
        public decimal Nettozw { get => GetValue<decimal>("Nettozw"); set => SetValue("Nettozw", value); }
        [Column("NETTOINNE")]
        [Required()]
        public decimal Nettoinne { get => GetValue<decimal>("Nettoinne"); set => SetValue("Nettoinne", value); }
        [Column("VATINNE")]
        [Required()]
        public decimal Vatinne { get => GetValue<decimal>("Vatinne"); set => SetValue("Vatinne", value); }
        [Column("SYSTEMINFO")]
        [Required()]
        [MaxLength(256)]
        public string Systeminfo { get => GetValue<string>("Systeminfo"); set => SetValue("Systeminfo", value); }
        [Column("NUMERKSEFKOR")]
        [Required()]
        [MaxLength(50)]
        public string Numerksefkor { get => GetValue<string>("Numerksefkor"); set => SetValue("Numerksefkor", value); }
        [Column("NUMERFVKOR")]
        [Required()]
        [MaxLength(256)]
        public string Numerfvkor { get => GetValue<string>("Numerfvkor"); set => SetValue("Numerfvkor", value); }
        [Column("DATAFVKOR")]
        [Required()]
        public DateTime Datafvkor { get => GetValue<DateTime>("Datafvkor"); set => SetValue("Datafvkor", value); }
        [Column("PRZYCZYNAKOREKTY")]
        [Required()]
        [MaxLength(500)]
        public string Przyczynakorekty { get => GetValue<string>("Przyczynakorekty"); set => SetValue("Przyczynakorekty", value); }
        [Column("NUMERKSEFZAL")]
        [Required()]
        [MaxLength(50)]
        public string Numerksefzal { get => GetValue<string>("Numerksefzal"); set => SetValue("Numerksefzal", value); }
        [Column("NRZAMOWIENIA")]
        [Required()]
        [MaxLength(256)]
        public string Nrzamowienia { get => GetValue<string>("Nrzamowienia"); set => SetValue("Nrzamowienia", value); }
        [Column("NRUMOWY")]
        [Required()]
        [MaxLength(256)]
        public string Nrumowy { get => GetValue<string>("Nrumowy"); set => SetValue("Nrumowy", value); }
        [Column("WZ")]
        [Required()]
        [MaxLength(256)]
        public string Wz { get => GetValue<string>("Wz"); set => SetValue("Wz", value); }
        [Column("LICZBAWIERSZY")]
        [Required()]
        public int Liczbawierszy { get => GetValue<int>("Liczbawierszy"); set => SetValue("Liczbawierszy", value); }
        [Column("DODATKOWYOPIS")]
        [Required()]
        public string Dodatkowyopis { get => GetValue<string>("Dodatkowyopis"); set => SetValue("Dodatkowyopis", value); }
        public override int TableId => 127;
        public override string TableName => "KSEFHEAD";
        /// <summary>
        /// WHERE 0=0 lets the optional filter begin with AND; without an ID parameter the query
        /// returns every row of the table.
        /// </summary>
        public override string SelectSQL(params (string, object)[] p)
        {
            return $@"
SELECT
ID,
WERSJAPARSERA,
NIPKONTR,
SERIA,
DATASPRZEDAZY,
OKRESOD,
OKRESDO,
TERMINPLATNOSCI,
FORMAPLATNOSCI,
ZAPLACONO,
DATAZAPLATY,
RACHUNEK,
MPP,
NETTO23,
VAT23,
NETTO8,
VAT8,
NETTO5,
VAT5,
NETTOZW,
NETTOINNE,
VATINNE,
SYSTEMINFO,
NUMERKSEFKOR,
NUMERFVKOR,
DATAFVKOR,
PRZYCZYNAKOREKTY,
NUMERKSEFZAL,
NRZAMOWIENIA,
NRUMOWY,
WZ,
LICZBAWIERSZY,
DODATKOWYOPIS
FROM KSEFHEAD
WHERE 0=0
{(p.HasParam("ID") ? "AND ID = @ID" : "")}
";
        }
        /// <summary>
        /// Adds the five net buckets, including the exempt one (Nettozw) and the combined
        /// other-rates bucket.
        /// </summary>
        public decimal SumaNetto => Netto23 + Netto8 + Netto5 + Nettozw + Nettoinne;
        /// <summary>
        /// Only four VAT buckets exist because the exempt bucket has a net amount but no VAT
        /// counterpart.
        /// </summary>
        public decimal SumaVat => Vat23 + Vat8 + Vat5 + Vatinne;

        /// <summary>
        /// numerFv and nipKontr may be null: a null nipKontr becomes an empty string, and a null
        /// numerFv gives an empty mask.
        /// </summary>
        public void CzytajXml(byte[] xml, string? numerFv, string? nipKontr)
        {
            var d = xml.LoadXmlDocument();
            Wersjaparsera = 2;
            Nipkontr = nipKontr ?? string.Empty;
            // Stores the number's shape rather than the number itself (see MaskaSerii).
            Seria = MaskaSerii(numerFv);
            Systeminfo = d.GetString("Naglowek/SystemInfo");
            // Okresdo must be assigned before DataSprzedazy runs on the next line, since that
            // helper reads it as its second fallback.
            Okresod = d.GetDate("Fa/OkresFa/P_6_Od");
            Okresdo = d.GetDate("Fa/OkresFa/P_6_Do");
            Datasprzedazy = DataSprzedazy(d);
            Terminplatnosci = NajwczesniejszaData(d, "Fa/Platnosc/TerminPlatnosci/Termin");
            Formaplatnosci = FormaPlatnosci(d);
            Zaplacono = StanZaplaty(d);
            Datazaplaty = DataZaplaty(d);
            Rachunek = NumerRachunku(d);
            // A value of 1 maps to 1 and 2 maps to 0; anything else gives -1.
            Mpp = d.GetInt("Fa/Adnotacje/P_18A") switch { 1 => 1, 2 => 0, _ => -1 };
            Netto23 = d.GetDecimal("Fa/P_13_1");
            Vat23 = d.GetDecimal("Fa/P_14_1");
            Netto8 = d.GetDecimal("Fa/P_13_2");
            Vat8 = d.GetDecimal("Fa/P_14_2");
            Netto5 = d.GetDecimal("Fa/P_13_3");
            Vat5 = d.GetDecimal("Fa/P_14_3");
            Nettozw = d.GetDecimal("Fa/P_13_7");
            // Suma prefixes each name with Fa/, so the nine remaining net fields and the two
            // remaining VAT fields each collapse into one total.
            Nettoinne = Suma(d, "P_13_4", "P_13_5", "P_13_6_1", "P_13_6_2", "P_13_6_3", "P_13_8", "P_13_9", "P_13_10", "P_13_11");
            Vatinne = Suma(d, "P_14_4", "P_14_5");
            // The [1] predicate reads only the first DaneFaKorygowanej element when several are
            // present.
            Numerksefkor = d.GetString("Fa/DaneFaKorygowanej[1]/NrKSeFFaKorygowanej");
            Numerfvkor = d.GetString("Fa/DaneFaKorygowanej[1]/NrFaKorygowanej");
            Datafvkor = d.GetDate("Fa/DaneFaKorygowanej[1]/DataWystFaKorygowanej");
            Przyczynakorekty = d.GetString("Fa/PrzyczynaKorekty");
            Numerksefzal = d.GetString("Fa/FakturaZaliczkowa/NrKSeFFaZaliczkowej");
            // Repeated values are deduplicated and joined with "; " into one string.
            Nrzamowienia = Polacz(d, "Fa/WarunkiTransakcji/Zamowienia/NrZamowienia");
            Nrumowy = Polacz(d, "Fa/WarunkiTransakcji/Umowy/NrUmowy");
            Wz = Polacz(d, "Fa/WZ");
            Liczbawierszy = LiczbaWierszy(d);
            Dodatkowyopis = DodatkowyOpis(d);
        }

        /// <summary>
        /// Each run of digits becomes a single #, so "FV/12/2024" gives "FV/#/#" and numbers in the
        /// same series share one mask.
        /// </summary>
        public static string MaskaSerii(string? numerFv) =>
            Regex.Replace(numerFv ?? string.Empty, @"\d+", "#");

        /// <summary>
        /// The sentinel date for "no date"; helpers keep only dates strictly later than it.
        /// </summary>
        private readonly static DateTime NoDate = new DateTime(1899, 12, 30);

        /// <summary>
        /// Tries P_6 first, then the already-set Okresdo, then the latest valid P_6A among the
        /// rows, and finally P_1, which is returned without the NoDate check.
        /// </summary>
        private DateTime DataSprzedazy(System.Xml.XmlDocument d)
        {
            var p6 = d.GetDate("Fa/P_6");
            if (p6 > NoDate) return p6;
            if (Okresdo > NoDate) return Okresdo;
            var daty = d.GetNodes("Fa/FaWiersz/P_6A")
                .Select(n => n.GetDate(".")).Where(x => x > NoDate).ToList();
            return daty.Count > 0 ? daty.Max() : d.GetDate("Fa/P_1");
        }

        /// <summary>
        /// Returns the earliest valid date among all matching nodes, or NoDate when there is none;
        /// e.g. 10 May and 3 May give 3 May.
        /// </summary>
        private static DateTime NajwczesniejszaData(System.Xml.XmlDocument d, string xpath)
        {
            var daty = d.GetNodes(xpath)
                .Select(n => n.GetDate(".")).Where(x => x > NoDate).ToList();
            return daty.Count > 0 ? daty.Min() : NoDate;
        }

        /// <summary>
        /// A missing form code reads as -1; only then, and only if PlatnoscInna is 1, is 8
        /// returned. Otherwise the code is returned as read, including -1.
        /// </summary>
        private static int FormaPlatnosci(System.Xml.XmlDocument d)
        {
            var kod = d.GetInt("Fa/Platnosc/FormaPlatnosci", -1);
            return kod == -1 && d.GetInt("Fa/Platnosc/PlatnoscInna") == 1 ? 8 : kod;
        }

        /// <summary>
        /// A full-payment flag of 1 wins and gives 1. Otherwise the partial-payment marker maps 1
        /// to 2 and 2 to 3, and anything else gives -1.
        /// </summary>
        private static int StanZaplaty(System.Xml.XmlDocument d)
        {
            if (d.GetInt("Fa/Platnosc/Zaplacono") == 1) return 1;
            return d.GetInt("Fa/Platnosc/ZnacznikZaplatyCzesciowej") switch { 1 => 2, 2 => 3, _ => -1 };
        }

        /// <summary>
        /// Prefers the full payment date. Otherwise it takes the latest partial-payment date, and
        /// gives NoDate when there are no partial dates.
        /// </summary>
        private static DateTime DataZaplaty(System.Xml.XmlDocument d)
        {
            var z = d.GetDate("Fa/Platnosc/DataZaplaty");
            if (z > NoDate) return z;
            var daty = d.GetNodes("Fa/Platnosc/ZaplataCzesciowa/DataZaplatyCzesciowej")
                .Select(n => n.GetDate(".")).ToList();
            return daty.Count > 0 ? daty.Max() : NoDate;
        }

        /// <summary>
        /// The first factor account is preferred, and the first regular account is used only when
        /// that value is empty.
        /// </summary>
        private static string NumerRachunku(System.Xml.XmlDocument d)
        {
            var nr = d.GetString("Fa/Platnosc/RachunekBankowyFaktora[1]/NrRB");
            if (nr.Length == 0) nr = d.GetString("Fa/Platnosc/RachunekBankowy[1]/NrRB");
            // Removes all whitespace and upper-cases the result, so "pl 12 34" becomes "PL1234"
            // before the prefix test.
            nr = Regex.Replace(nr, @"\s", string.Empty).ToUpperInvariant();
            // PL is stripped only when exactly 26 digits follow it to the end; a PL followed by 24
            // digits, or any other prefix, is kept.
            return Regex.Replace(nr, @"^PL(?=\d{26}$)", string.Empty);
        }

        private static decimal Suma(System.Xml.XmlDocument d, params string[] pola) =>
            pola.Sum(p => d.GetDecimal("Fa/" + p));

        /// <summary>
        /// An empty node set gives an empty string.
        /// </summary>
        private static string Polacz(System.Xml.XmlDocument d, string xpath) =>
            string.Join("; ", d.GetStrings(xpath).Distinct());

        /// <summary>
        /// Counts distinct row numbers, so a number repeated across rows counts once. Three sources
        /// are tried in turn, each only when the one before gives zero: rows without StanPrzed,
        /// then all rows, then order rows without StanPrzedZ.
        /// </summary>
        private static int LiczbaWierszy(System.Xml.XmlDocument d)
        {
            var n = d.GetStrings("Fa/FaWiersz[not(StanPrzed)]/NrWierszaFa").Distinct().Count();
            if (n == 0) n = d.GetStrings("Fa/FaWiersz/NrWierszaFa").Distinct().Count();
            if (n == 0) n = d.GetStrings("Fa/Zamowienie/ZamowienieWiersz[not(StanPrzedZ)]/NrWierszaZam").Distinct().Count();
            return n;
        }

        /// <summary>
        /// Builds one line per DodatkowyOpis node in the form NrWiersza;"Klucz";"Wartosc". An empty
        /// string results when no such nodes exist.
        /// </summary>
        private static string DodatkowyOpis(System.Xml.XmlDocument d)
        {
            var sb = new StringBuilder();
            foreach (var n in d.GetNodes("Fa/DodatkowyOpis"))
            {
                // The separator is added before every line except the first, so no trailing line
                // break is left.
                if (sb.Length > 0) sb.Append("\r\n");
                sb.Append(n.GetString("NrWiersza")).Append(';')
                  .Append(WartoscOpisu(n.GetString("Klucz"))).Append(';')
                  .Append(WartoscOpisu(n.GetString("Wartosc")));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Wraps the value in quotes and doubles any inner quote. Every line break becomes the two
        /// characters \n, with CRLF replaced first so it yields one \n, not two; e.g. a"b plus CRLF
        /// plus c gives "a""b\nc".
        /// </summary>
        private static string WartoscOpisu(string s) =>
            "\"" + s.Replace("\"", "\"\"").Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n") + "\"";
    }
}
