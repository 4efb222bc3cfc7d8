/*
 * Maps products from TOWARY and their component links from TOWARYPOWIAZANE. A new Towar seeds its
 * required columns in _data before ResetModifiedColumns runs. Related dictionaries, export links
 * and components are declared through DynamicParam and StaticParam attributes, each of which ties
 * a local key to a parameter that the target's SelectSQL filters on. Idout then reads the export
 * links already loaded into Impeksp.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZalleVia.Entities
{
    [Table("TOWARY")]
    public class Towar : DbEntity
    {
        /// <summary>
        /// Defaults are written straight into _data, not through the setters, and
        /// ResetModifiedColumns runs after them.
        /// </summary>
        public Towar()
        {
            InitAutoDefaultValues();
            ResetModifiedColumns();
        }

        /// <summary>
        /// Only the Required string columns and the IDRODZAJ, USUNIETY and ARC flags get entries
        /// here; the other Id columns get none.
        /// </summary>
        private void InitAutoDefaultValues()
        {
            _data["SKROTNAZWY"] = string.Empty;
            _data["NAZWA"] = string.Empty;
            _data["IDRODZAJ"] = 0;
            _data["USUNIETY"] = 0;
            _data["ARC"] = 0;
        }

        public override string GeneratorName => "TOWARY_ID";

        [Column("SKROTNAZWY")]
        [Required]
        [MaxLength(50)]
        public string Skrotnazwy { get => GetValue<string>("Skrotnazwy"); set => SetValue("Skrotnazwy", value); }

        [Column("NAZWA")]
        [Required]
        [MaxLength(250)]
        public string Nazwa { get => GetValue<string>("Nazwa"); set => SetValue("Nazwa", value); }

        [Column("MODYFIKATOR")]
        [MaxLength(250)]
        public string Modyfikator { get => GetValue<string>("Modyfikator"); set => SetValue("Modyfikator", value); }

        [Column("SWW")]
        [MaxLength(20)]
        public string Sww { get => GetValue<string>("Sww"); set => SetValue("Sww", value); }

        [Column("KOD")]
        [MaxLength(50)]
        public string Kod { get => GetValue<string>("Kod"); set => SetValue("Kod", value); }

        [Column("KODTOWARU")]
        [MaxLength(50)]
        public string Kodtowaru { get => GetValue<string>("Kodtowaru"); set => SetValue("Kodtowaru", value); }

        [Column("IDRODZAJ")]
        public int Idrodzaj { get => GetValue<int>("Idrodzaj"); set => SetValue("Idrodzaj", value); }

        [Column("IDJEDNOSTKI")]
        public int Idjednostki { get => GetValue<int>("Idjednostki"); set => SetValue("Idjednostki", value); }

        [Column("IDVAT")]
        public int Idvat { get => GetValue<int>("Idvat"); set => SetValue("Idvat", value); }

        [Column("IDGRUPYTOWAROWEJ")]
        public int Idgrupytowarowej { get => GetValue<int>("Idgrupytowarowej"); set => SetValue("Idgrupytowarowej", value); }

        [Column("IDPODGRUPYTOWAROWEJ")]
        public int Idpodgrupytowarowej { get => GetValue<int>("Idpodgrupytowarowej"); set => SetValue("Idpodgrupytowarowej", value); }

        [Column("ARC")]
        [Required]
        public int Arc { get => GetValue<int>("Arc"); set => SetValue("Arc", value); }

        [Column("USUNIETY")]
        [Required]
        public int Usuniety { get => GetValue<int>("Usuniety"); set => SetValue("Usuniety", value); }

        public override int TableId => Module.Towar;

        /// <summary>
        /// With ID, the row is fetched even when USUNIETY is set; without ID, only rows with
        /// USUNIETY = 0 come back, ordered by ID.
        /// </summary>
        public override string SelectSQL(params (string Name, object Value)[] p) => $@"
SELECT
ID,
SKROTNAZWY,
NAZWA,
MODYFIKATOR,
SWW,
KOD,
KODTOWARU,
IDRODZAJ,
IDJEDNOSTKI,
IDVAT,
IDGRUPYTOWAROWEJ,
IDPODGRUPYTOWAROWEJ,
ARC,
USUNIETY
FROM TOWARY
WHERE 0=0
{(p.HasParam("ID") ? "AND ID = @ID" : "AND USUNIETY = 0")}
ORDER BY ID
";

        /// <summary>
        /// The second argument must match a parameter that the target's SelectSQL checks, and
        /// Slownik filters on ID.
        /// </summary>
        [DynamicParam("Idjednostki", "ID")]
        public Slownik Jednostka { get; set; }

        [DynamicParam("Idvat", "ID")]
        public Slownik VAT { get; set; }

        [DynamicParam("Idgrupytowarowej", "ID")]
        public Slownik Grupa { get; set; }

        [DynamicParam("Idpodgrupytowarowej", "ID")]
        public Slownik Podgrupa { get; set; }

        /// <summary>
        /// IDLICZ is matched against this product's Id, and StaticParam fixes IDTABELI to 42
        /// (Module.Towar), so only export links for the product table are matched.
        /// </summary>
        [DynamicParam("Id", "IDLICZ")]
        [StaticParam("IDTABELI", Module.Towar)]
        public Impeksp[] Impeksp { get; set; }

        /// <summary>
        /// This starts as an empty array, unlike Impeksp, which can stay null;
        /// Towarpowiazany.SelectSQL filters on IDTOWARU.
        /// </summary>
        [DynamicParam("Id", "IDTOWARU")]
        public Towarpowiazany[] TowaryPowiazane { get; set; } = [];

        /// <summary>
        /// Returns the external ids stored for one target system and source version. Archived links
        /// (Arc != 0) are skipped, and so is any Idout that ToIntDef turns into 0 or less,
        /// including its -1 fallback. A null Impeksp gives an empty array. Example: unarchived
        /// links for system 7, version 1 with Idout "15" and "0" give [15].
        /// </summary>
        public int[] Idout(int idsystemout, int wersjazrodla) => (Impeksp ?? [])
            .Where(i => i.Idsystemout == idsystemout && i.Wersjazrodla == wersjazrodla && i.Arc == 0)
            .Select(i => i.Idout.ToIntDef(-1)).Where(i => i > 0).ToArray();
    }

    /// <summary>
    /// Składnik towaru (kompletu / produktu)
    /// </summary>
    [Table("TOWARYPOWIAZANE")]
    public class Towarpowiazany : DbEntity
    {
        public override int TableId => 0;
        public override string TableName => "TOWARYPOWIAZANE";

        [Column("IDTOWARU")]
        public int Idtowaru { get => GetValue<int>("Idtowaru"); set => SetValue("Idtowaru", value); }

        [Column("IDTOWARUPOWIAZANEGO")]
        public int Idtowarupowiazanego { get => GetValue<int>("Idtowarupowiazanego"); set => SetValue("Idtowarupowiazanego", value); }

        [Column("ILOSC")]
        public decimal Ilosc { get => GetValue<decimal>("Ilosc"); set => SetValue("Ilosc", value); }

        /// <summary>
        /// The ID and IDTOWARU filters can be combined, and with neither one every link row is
        /// returned.
        /// </summary>
        public override string SelectSQL(params (string Name, object Value)[] p) => $@"
SELECT ID, IDTOWARU, IDTOWARUPOWIAZANEGO, ILOSC FROM TOWARYPOWIAZANE
WHERE 0=0
{(p.HasParam("ID") ? "AND ID = @ID" : "")}
{(p.HasParam("IDTOWARU") ? "AND IDTOWARU = @IDTOWARU" : "")}
ORDER BY ID";

        /// <summary>
        /// This resolves the component product, not the parent product that Idtowaru holds.
        /// </summary>
        [DynamicParam("Idtowarupowiazanego", "ID")]
        public Towar Towar { get; set; }
    }
}
