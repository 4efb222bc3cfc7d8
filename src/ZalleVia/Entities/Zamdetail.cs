/*
 * Maps order line items from ZAMDETAIL and links each line to its product, unit, VAT rate and
 * currency through DynamicParam attributes. A new line seeds numeric defaults before
 * ResetModifiedColumns runs. Loading by IDHEAD returns only the order's active lines, sorted by
 * LP.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZalleVia.Entities
{
    [Table("ZAMDETAIL")]
    public class Zamdetail : DbEntity
    {
        public Zamdetail()
        {
            InitAutoDefaultValues();
            ResetModifiedColumns();
        }

        /// <summary>
        /// Unlike the other decimal fields, which are set to 0, KURSL and KURSM start at 1.
        /// </summary>
        private void InitAutoDefaultValues()
        {
            _data["ILOSC"] = 0m;
            _data["CENAWAL"] = 0m;
            _data["CENAWALDOK"] = 0m;
            _data["KURSL"] = 1m;
            _data["KURSM"] = 1m;
            _data["RABATPROC"] = 0m;
        }

        public override string GeneratorName => "ZAMDETAIL_ID";

        [Column("IDHEAD")]
        public int Idhead { get => GetValue<int>("Idhead"); set => SetValue("Idhead", value); }

        [Column("LP")]
        public int Lp { get => GetValue<int>("Lp"); set => SetValue("Lp", value); }

        [Column("IDTOWARU")]
        public int Idtowaru { get => GetValue<int>("Idtowaru"); set => SetValue("Idtowaru", value); }

        [Column("NAZWA")]
        [MaxLength(250)]
        public string Nazwa { get => GetValue<string>("Nazwa"); set => SetValue("Nazwa", value); }

        [Column("MODYFIKATOR")]
        [MaxLength(250)]
        public string Modyfikator { get => GetValue<string>("Modyfikator"); set => SetValue("Modyfikator", value); }

        [Column("ILOSC")]
        public decimal Ilosc { get => GetValue<decimal>("Ilosc"); set => SetValue("Ilosc", value); }

        [Column("IDJEDNOSTKI")]
        public int Idjednostki { get => GetValue<int>("Idjednostki"); set => SetValue("Idjednostki", value); }

        [Column("IDVAT")]
        public int Idvat { get => GetValue<int>("Idvat"); set => SetValue("Idvat", value); }

        [Column("CENAWAL")]
        public decimal Cenawal { get => GetValue<decimal>("Cenawal"); set => SetValue("Cenawal", value); }

        [Column("CENAWALDOK")]
        public decimal Cenawaldok { get => GetValue<decimal>("Cenawaldok"); set => SetValue("Cenawaldok", value); }

        [Column("IDWALUTY")]
        public int Idwaluty { get => GetValue<int>("Idwaluty"); set => SetValue("Idwaluty", value); }

        [Column("KURSL")]
        public decimal Kursl { get => GetValue<decimal>("Kursl"); set => SetValue("Kursl", value); }

        [Column("KURSM")]
        public decimal Kursm { get => GetValue<decimal>("Kursm"); set => SetValue("Kursm", value); }

        [Column("RABATPROC")]
        public decimal Rabatproc { get => GetValue<decimal>("Rabatproc"); set => SetValue("Rabatproc", value); }

        public override int TableId => 0;
        public override string TableName => "ZAMDETAIL";

        /// <summary>
        /// An IDHEAD lookup drops rows that are deleted, cancelled, archived or tied to a variant.
        /// COALESCE maps a NULL IDWARIANTU to -1, so a NULL, 0 or negative value passes while 5 is
        /// excluded. An ID lookup applies none of these filters. Ordering by LP, then ID, keeps
        /// lines with equal LP in a fixed order.
        /// </summary>
        public override string SelectSQL(params (string Name, object Value)[] p) => $@"
SELECT
ID,
IDHEAD,
LP,
IDTOWARU,
NAZWA,
MODYFIKATOR,
ILOSC,
IDJEDNOSTKI,
IDVAT,
CENAWAL,
CENAWALDOK,
IDWALUTY,
KURSL,
KURSM,
RABATPROC
FROM ZAMDETAIL
WHERE 0=0
{(p.HasParam("ID") ? "AND ID = @ID" : "")}
{(p.HasParam("IDHEAD") ? "AND IDHEAD = @IDHEAD AND USUNIETY = 0 AND ANULOWANY = 0 AND (COALESCE(IDWARIANTU, -1) <= 0) AND ARC = 0" : "")}
ORDER BY LP, ID
";

        /// <summary>
        /// Towar.SelectSQL drops its USUNIETY filter when ID is given, so a line still resolves its
        /// product after that product is marked deleted.
        /// </summary>
        [DynamicParam("Idtowaru", "ID")]
        public Towar Towar { get; set; }

        [DynamicParam("Idjednostki", "ID")]
        public Slownik Jednostka { get; set; }

        [DynamicParam("Idvat", "ID")]
        public Slownik VAT { get; set; }

        [DynamicParam("Idwaluty", "ID")]
        public Waluta Waluta { get; set; }
    }
}
