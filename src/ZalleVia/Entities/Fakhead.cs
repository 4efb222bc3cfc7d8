/*
 * Maps one row of the FAKHEAD table onto an object whose column properties all read and write a
 * shared _data store through GetValue and SetValue, keyed by the property's name. The constructor
 * seeds a few columns with defaults and then calls ResetModifiedColumns. SelectSQL supplies the
 * query text, which loads either one row by ID or every row with USUNIETY = 0. The Impeksp array
 * carries IMPEKSP rows tied to this one, and IdOut searches that array for the entry matching a
 * given Idsystemout and Wersjazrodla and converts its Idout text into an integer.
 */
using ZalleVia.Entities;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZalleVia.Entities
{
    [Table("FAKHEAD")]
    public class Fakhead : DbEntity 
    {
        /// <summary>
        /// InitAutoDefaultValues runs before ResetModifiedColumns. The defaults are written
        /// straight into _data rather than through SetValue, so the reset is applied to a row that
        /// already holds them.
        /// </summary>
        public Fakhead() 
        {
             InitAutoDefaultValues();
             ResetModifiedColumns();
        }
    
        /// <summary>
        /// Writes defaults directly into _data under the upper-case column names. Only six columns
        /// get one: Idmagazynu and Idkonfimport start at -1, and the rest start at 0. No other
        /// column is seeded here.
        /// </summary>
        private void InitAutoDefaultValues()
        {
            _data["IDRODZAJ"] = 0;
            _data["WARTOPAKWYD"] = 0;
            _data["WARTOPAKZWR"] = 0;
            _data["IDMAGAZYNU"] = -1;
            _data["IDKONFIMPORT"] = -1;
            _data["ROZLICZONO"] = 0;
        }
    
        public override string GeneratorName => "FAKHEAD_ID";
    
        [Column("NUMER")]
        public int Numer
        {
            get => GetValue<int>("Numer");
            set => SetValue("Numer", value);
        }

        [Column("NUMER_STR")]
        [MaxLength(30)]
        public string Numer_str
        {
            get => GetValue<string>("Numer_str");
            set => SetValue("Numer_str", value);
        }

        [Column("SUFIX")]
        [MaxLength(10)]
        public string Sufix
        {
            get => GetValue<string>("Sufix");
            set => SetValue("Sufix", value);
        }

        [Column("IDTYPU")]
        public int Idtypu
        {
            get => GetValue<int>("Idtypu");
            set => SetValue("Idtypu", value);
        }

        /// <summary>
        /// Idrodzaj and Rozliczono are the two properties marked Required, and the constructor
        /// seeds both with 0, so a new instance already holds a value for each.
        /// </summary>
        [Column("IDRODZAJ")]
        [Required]
        public int Idrodzaj
        {
            get => GetValue<int>("Idrodzaj");
            set => SetValue("Idrodzaj", value);
        }

        [Column("DOKUMENT")]
        [MaxLength(80)]
        public string Dokument
        {
            get => GetValue<string>("Dokument");
            set => SetValue("Dokument", value);
        }

        [Column("DATAWPISU")]
        public DateTime Datawpisu
        {
            get => GetValue<DateTime>("Datawpisu");
            set => SetValue("Datawpisu", value);
        }

        [Column("DATADOKUMENTU")]
        public DateTime Datadokumentu
        {
            get => GetValue<DateTime>("Datadokumentu");
            set => SetValue("Datadokumentu", value);
        }

        [Column("DATASPRZEDAZY")]
        public DateTime Datasprzedazy
        {
            get => GetValue<DateTime>("Datasprzedazy");
            set => SetValue("Datasprzedazy", value);
        }

        [Column("TERMINZAPLATY")]
        public DateTime Terminzaplaty
        {
            get => GetValue<DateTime>("Terminzaplaty");
            set => SetValue("Terminzaplaty", value);
        }

        [Column("IDPLATNOSCI")]
        public int Idplatnosci
        {
            get => GetValue<int>("Idplatnosci");
            set => SetValue("Idplatnosci", value);
        }

        [Column("PLATNOSC")]
        [MaxLength(80)]
        public string Platnosc
        {
            get => GetValue<string>("Platnosc");
            set => SetValue("Platnosc", value);
        }

        [Column("NETTO")]
        public decimal Netto
        {
            get => GetValue<decimal>("Netto");
            set => SetValue("Netto", value);
        }

        [Column("VAT")]
        public decimal Vat
        {
            get => GetValue<decimal>("Vat");
            set => SetValue("Vat", value);
        }

        [Column("WPLATA")]
        public decimal Wplata
        {
            get => GetValue<decimal>("Wplata");
            set => SetValue("Wplata", value);
        }

        [Column("ZAOKRAGL")]
        public decimal Zaokragl
        {
            get => GetValue<decimal>("Zaokragl");
            set => SetValue("Zaokragl", value);
        }

        [Column("RABATNETTO")]
        public decimal Rabatnetto
        {
            get => GetValue<decimal>("Rabatnetto");
            set => SetValue("Rabatnetto", value);
        }

        [Column("RABATVAT")]
        public decimal Rabatvat
        {
            get => GetValue<decimal>("Rabatvat");
            set => SetValue("Rabatvat", value);
        }

        [Column("WARTOPAKWYD")]
        public decimal Wartopakwyd
        {
            get => GetValue<decimal>("Wartopakwyd");
            set => SetValue("Wartopakwyd", value);
        }

        [Column("WARTOPAKZWR")]
        public decimal Wartopakzwr
        {
            get => GetValue<decimal>("Wartopakzwr");
            set => SetValue("Wartopakzwr", value);
        }

        [Column("IDETAPU")]
        public int Idetapu
        {
            get => GetValue<int>("Idetapu");
            set => SetValue("Idetapu", value);
        }

        [Column("IDKONTRAHENTA")]
        public int Idkontrahenta
        {
            get => GetValue<int>("Idkontrahenta");
            set => SetValue("Idkontrahenta", value);
        }

        [Column("NAZWA")]
        [MaxLength(250)]
        public string Nazwa
        {
            get => GetValue<string>("Nazwa");
            set => SetValue("Nazwa", value);
        }

        [Column("NIP")]
        [MaxLength(20)]
        public string Nip
        {
            get => GetValue<string>("Nip");
            set => SetValue("Nip", value);
        }

        [Column("KOD")]
        [MaxLength(10)]
        public string Kod
        {
            get => GetValue<string>("Kod");
            set => SetValue("Kod", value);
        }

        [Column("ADRES")]
        [MaxLength(250)]
        public string Adres
        {
            get => GetValue<string>("Adres");
            set => SetValue("Adres", value);
        }

        [Column("MIASTO")]
        [MaxLength(80)]
        public string Miasto
        {
            get => GetValue<string>("Miasto");
            set => SetValue("Miasto", value);
        }

        [Column("PANSTWO")]
        [MaxLength(80)]
        public string Panstwo
        {
            get => GetValue<string>("Panstwo");
            set => SetValue("Panstwo", value);
        }

        [Column("IDODBIORCY")]
        public int Idodbiorcy
        {
            get => GetValue<int>("Idodbiorcy");
            set => SetValue("Idodbiorcy", value);
        }

        [Column("ODBIORCANAZWA")]
        [MaxLength(250)]
        public string Odbiorcanazwa
        {
            get => GetValue<string>("Odbiorcanazwa");
            set => SetValue("Odbiorcanazwa", value);
        }

        [Column("ODBIORCAADRES")]
        [MaxLength(250)]
        public string Odbiorcaadres
        {
            get => GetValue<string>("Odbiorcaadres");
            set => SetValue("Odbiorcaadres", value);
        }

        [Column("ODBIORCAKOD")]
        [MaxLength(10)]
        public string Odbiorcakod
        {
            get => GetValue<string>("Odbiorcakod");
            set => SetValue("Odbiorcakod", value);
        }

        [Column("ODBIORCAIDMIASTO")]
        public int Odbiorcaidmiasto
        {
            get => GetValue<int>("Odbiorcaidmiasto");
            set => SetValue("Odbiorcaidmiasto", value);
        }

        [Column("IDOPERATORA")]
        public int Idoperatora
        {
            get => GetValue<int>("Idoperatora");
            set => SetValue("Idoperatora", value);
        }

        [Column("OPERATOR")]
        [MaxLength(160)]
        public string Operator
        {
            get => GetValue<string>("Operator");
            set => SetValue("Operator", value);
        }

        [Column("IDMANAGERA")]
        public int Idmanagera
        {
            get => GetValue<int>("Idmanagera");
            set => SetValue("Idmanagera", value);
        }

        [Column("ODBIORCA")]
        [MaxLength(80)]
        public string Odbiorca
        {
            get => GetValue<string>("Odbiorca");
            set => SetValue("Odbiorca", value);
        }

        [Column("ANULOWANY")]
        public int Anulowany
        {
            get => GetValue<int>("Anulowany");
            set => SetValue("Anulowany", value);
        }

        [Column("RABATOPIS")]
        [MaxLength(250)]
        public string Rabatopis
        {
            get => GetValue<string>("Rabatopis");
            set => SetValue("Rabatopis", value);
        }

        [Column("FAKTURAOPIS")]
        [MaxLength(250)]
        public string Fakturaopis
        {
            get => GetValue<string>("Fakturaopis");
            set => SetValue("Fakturaopis", value);
        }

        /// <summary>
        /// Seeded to -1 in InitAutoDefaultValues, like Idkonfimport below, instead of the 0 used
        /// for the other seeded integers.
        /// </summary>
        [Column("IDMAGAZYNU")]
        public int Idmagazynu
        {
            get => GetValue<int>("Idmagazynu");
            set => SetValue("Idmagazynu", value);
        }

        [Column("IDKONFIMPORT")]
        public int Idkonfimport
        {
            get => GetValue<int>("Idkonfimport");
            set => SetValue("Idkonfimport", value);
        }

        /// <summary>
        /// Required as well, with 0 seeded by the constructor.
        /// </summary>
        [Column("ROZLICZONO")]
        [Required]
        public int Rozliczono
        {
            get => GetValue<int>("Rozliczono");
            set => SetValue("Rozliczono", value);
        }

        [Column("IDKORYGOWANEJ")]
        public int Idkorygowanej
        {
            get => GetValue<int>("Idkorygowanej");
            set => SetValue("Idkorygowanej", value);
        }

        /// <summary>
        /// Module.Fakhead is also the IDTABELI value fixed on the Impeksp property below, so both
        /// refer to the same table id.
        /// </summary>
        public override int TableId { get => Module.Fakhead; }

        public override string SelectSQL(params (string, object)[] p) => $@"
SELECT
ID,
NUMER,
NUMER_STR,
SUFIX,
IDTYPU,
IDRODZAJ,
DOKUMENT,
DATAWPISU,
DATADOKUMENTU,
DATASPRZEDAZY,
TERMINZAPLATY,
IDPLATNOSCI,
PLATNOSC,
NETTO,
VAT,
WPLATA,
ZAOKRAGL,
RABATNETTO,
RABATVAT,
WARTOPAKWYD,
WARTOPAKZWR,
IDETAPU,
IDKONTRAHENTA,
NAZWA,
NIP,
KOD,
ADRES,
MIASTO,
PANSTWO,
IDODBIORCY,
ODBIORCANAZWA,
ODBIORCAADRES,
ODBIORCAKOD,
ODBIORCAIDMIASTO,
IDOPERATORA,
OPERATOR,
IDMANAGERA,
ODBIORCA,
ANULOWANY,
RABATOPIS,
FAKTURAOPIS,
IDMAGAZYNU,
IDKONFIMPORT,
ROZLICZONO,
IDKORYGOWANEJ
FROM FAKHEAD
WHERE 0 = 0
{(p.HasParam("ID") ? $"AND ID = @ID" : "AND USUNIETY = 0")}
ORDER BY ID  
";
        /// <summary>
        /// Holds the IMPEKSP rows linked to this one. The attributes name IDLICZ alongside Id, and
        /// IDTABELI with Module.Fakhead; both IDLICZ and IDTABELI are parameters that
        /// Impeksp.SelectSQL filters on. This is a plain auto-property outside _data, so it starts
        /// as null, which IdOut allows for.
        /// </summary>
        [DynamicParam("Id", "IDLICZ")]
        [StaticParam("IDTABELI", Module.Fakhead)]
        public Impeksp[] Impeksp { get; set; }

        /// <summary>
        /// Returns the Idout of the linked Impeksp entry whose Idsystemout and Wersjazrodla both
        /// equal the arguments, converted to int, or -1. Example: with one entry (Idsystemout 3,
        /// Wersjazrodla 2, Idout "117"), IdOut(3, 2) converts "117", and IdOut(3, 1) returns -1. A
        /// caller cannot tell a missing link from an Idout that itself converts to -1.
        /// </summary>
        public int IdOut(int aIdSystemout, int aWersjazrodla)
        {
            // A null array gives a null Length, and null > 0 is false, so both null and empty
            // arrays fall through to the final return -1.
            if (this.Impeksp?.Length > 0)
            {
                // Array.Find returns the first match in array order, so with duplicate Idsystemout
                // and Wersjazrodla pairs only the earliest entry counts. It returns null when none
                // match.
                var powiazanie = Array.Find(Impeksp, i => i.Idsystemout == aIdSystemout && i.Wersjazrodla == aWersjazrodla);
                if (powiazanie == null) return -1;
                // -1 is also passed to ToIntDef as its default for an Idout that does not convert.
                return powiazanie.Idout.ToIntDef(-1);
            }
            return -1;
        }        
    }
}
