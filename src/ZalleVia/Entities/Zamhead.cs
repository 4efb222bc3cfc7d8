/*
 * Maps one row of the ZAMHEAD table onto typed properties, each of which reads and writes its
 * column through the base class's GetValue and SetValue under the property's own name. The
 * constructor stores a few column defaults before anything else runs. SelectSQL builds the query
 * text for loading either one row by id or every row whose USUNIETY is 0. The DynamicParam
 * properties hold related Slownik, Waluta, Kontrahent and Zamdetail objects, each attribute naming
 * the id property it is tied to.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZalleVia.Entities
{
    [Table("ZAMHEAD")]
    public class Zamhead : DbEntity
    {
        /// <summary>
        /// ResetModifiedColumns runs after the defaults are written, so whatever it resets is reset
        /// with those defaults already stored.
        /// </summary>
        public Zamhead()
        {
            InitAutoDefaultValues();
            ResetModifiedColumns();
        }

        /// <summary>
        /// Writes straight into _data rather than through the property setters. Both date columns
        /// get 30.12.1899, the same value as Extensions.NoDate, and both rates start at 1 rather
        /// than 0.
        /// </summary>
        private void InitAutoDefaultValues()
        {
            _data["NUMERSTR"] = string.Empty;
            _data["KURSL"] = 1m;
            _data["KURSM"] = 1m;
            _data["TERMINREALIZACJI"] = new DateTime(1899, 12, 30);
            _data["DATAWAZNOSCI"] = new DateTime(1899, 12, 30);
        }

        public override string GeneratorName => "ZAMHEAD_ID";

        [Column("IDTYPU")]
        public int Idtypu { get => GetValue<int>("Idtypu"); set => SetValue("Idtypu", value); }

        [Column("IDKATEGORII")]
        public int Idkategorii { get => GetValue<int>("Idkategorii"); set => SetValue("Idkategorii", value); }

        [Column("NUMER")]
        public int Numer { get => GetValue<int>("Numer"); set => SetValue("Numer", value); }

        [Column("NUMERSTR")]
        [MaxLength(30)]
        public string Numerstr { get => GetValue<string>("Numerstr"); set => SetValue("Numerstr", value); }

        [Column("NUMEROBCY")]
        [MaxLength(50)]
        public string Numerobcy { get => GetValue<string>("Numerobcy"); set => SetValue("Numerobcy", value); }

        [Column("NUMEREXX")]
        [MaxLength(50)]
        public string Numerexx { get => GetValue<string>("Numerexx"); set => SetValue("Numerexx", value); }

        [Column("EXXID")]
        public int Exxid { get => GetValue<int>("Exxid"); set => SetValue("Exxid", value); }

        [Column("UWAGI")]
        public string Uwagi { get => GetValue<string>("Uwagi"); set => SetValue("Uwagi", value); }

        [Column("OPIS")]
        public string Opis { get => GetValue<string>("Opis"); set => SetValue("Opis", value); }

        [Column("STATUS")]
        public int Status { get => GetValue<int>("Status"); set => SetValue("Status", value); }

        [Column("STAN")]
        public int Stan { get => GetValue<int>("Stan"); set => SetValue("Stan", value); }

        [Column("IDFORMYPLATNOSCI")]
        public int Idformyplatnosci { get => GetValue<int>("Idformyplatnosci"); set => SetValue("Idformyplatnosci", value); }

        [Column("TERMINPLATNOSCI")]
        public int Terminplatnosci { get => GetValue<int>("Terminplatnosci"); set => SetValue("Terminplatnosci", value); }

        [Column("IDTRANSPORTU")]
        public int Idtransportu { get => GetValue<int>("Idtransportu"); set => SetValue("Idtransportu", value); }

        [Column("TERMINREALIZACJI")]
        public DateTime Terminrealizacji { get => GetValue<DateTime>("Terminrealizacji"); set => SetValue("Terminrealizacji", value); }

        [Column("DATAWAZNOSCI")]
        public DateTime Datawaznosci { get => GetValue<DateTime>("Datawaznosci"); set => SetValue("Datawaznosci", value); }

        [Column("IDWALUTY")]
        public int Idwaluty { get => GetValue<int>("Idwaluty"); set => SetValue("Idwaluty", value); }

        [Column("KURSL")]
        public decimal Kursl { get => GetValue<decimal>("Kursl"); set => SetValue("Kursl", value); }

        [Column("KURSM")]
        public decimal Kursm { get => GetValue<decimal>("Kursm"); set => SetValue("Kursm", value); }

        [Column("IDMAGAZYNU")]
        public int Idmagazynu { get => GetValue<int>("Idmagazynu"); set => SetValue("Idmagazynu", value); }

        [Column("IDKONTRAHENTA")]
        public int Idkontrahenta { get => GetValue<int>("Idkontrahenta"); set => SetValue("Idkontrahenta", value); }

        [Column("IDODBIORCYFPP")]
        public int Idodbiorcyfpp { get => GetValue<int>("Idodbiorcyfpp"); set => SetValue("Idodbiorcyfpp", value); }

        [Column("USUNIETY")]
        public int Usuniety { get => GetValue<int>("Usuniety"); set => SetValue("Usuniety", value); }

        public override int TableId => Module.Zamhead;

        public override string SelectSQL(params (string Name, object Value)[] p) => $@"
SELECT
ID,
IDTYPU,
IDKATEGORII,
NUMER,
NUMERSTR,
NUMEROBCY,
NUMEREXX,
EXXID,
UWAGI,
OPIS,
STATUS,
STAN,
IDFORMYPLATNOSCI,
TERMINPLATNOSCI,
IDTRANSPORTU,
TERMINREALIZACJI,
DATAWAZNOSCI,
IDWALUTY,
KURSL,
KURSM,
IDMAGAZYNU,
IDKONTRAHENTA,
IDODBIORCYFPP,
USUNIETY
FROM ZAMHEAD
WHERE 0=0
{(p.HasParam("ID") ? "AND ID = @ID" : "AND USUNIETY = 0")}
ORDER BY ID
";

        /// <summary>
        /// Kategoria and Magazyn are both Slownik objects, told apart only by which id property,
        /// Idkategorii or Idmagazynu, their attribute names.
        /// </summary>
        [DynamicParam("Idkategorii", "ID")]
        public Slownik Kategoria { get; set; }

        [DynamicParam("Idmagazynu", "ID")]
        public Slownik Magazyn { get; set; }

        [DynamicParam("Idwaluty", "ID")]
        public Waluta Waluta { get; set; }

        [DynamicParam("Idkontrahenta", "ID")]
        public Kontrahent Kontrahent { get; set; }

        /// <summary>
        /// Same type as Kontrahent but tied to Idodbiorcyfpp instead of Idkontrahenta.
        /// </summary>
        [DynamicParam("Idodbiorcyfpp", "ID")]
        public Kontrahent Odbiorca { get; set; }

        /// <summary>
        /// Unlike the attributes above, this one starts from Id and names IDHEAD, and the property
        /// is an array of Zamdetail rather than a single object.
        /// </summary>
        [DynamicParam("Id", "IDHEAD")]
        public Zamdetail[] Pozycje { get; set; }
    }
}
