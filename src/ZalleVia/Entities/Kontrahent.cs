/*
 * Maps one row of the KONTRAHENT table onto a property bag: every column property reads and writes
 * the base class's `_data` dictionary through two private wrappers that pass the property's own
 * name. `SelectSQL` supplies the query that fills those columns, and it normalises two of them
 * (payment term and status) on the way in. Properties carrying `DynamicParam` link this record to
 * related dictionary, operator, head-office and `Impeksp` records by pairing a local value with a
 * key on the other side. `Idout` then reads the loaded `Impeksp` links to collect external
 * identifiers for one system and source version.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace ZalleVia.Entities
{
    [Table("KONTRAHENT")]
    public class Kontrahent : DbEntity
    {
        /// <summary>
        /// Defaults are written first and the modified-column tracking is reset afterwards.
        /// Whatever the base records for those initial writes is therefore cleared before any
        /// caller assigns a value; swapping the two calls would leave the defaults marked as
        /// changes.
        /// </summary>
        public Kontrahent()
        {
            InitAutoDefaultValues();
            ResetModifiedColumns();
        }

        /// <summary>
        /// Writes straight into `_data` under column names, bypassing `SetValue`. Required text
        /// columns start empty and required numeric columns start at 0, except `IDKOLORU`, which
        /// starts at -1. Columns not listed here get no entry at all.
        /// </summary>
        private void InitAutoDefaultValues()
        {
            _data["SKROTNAZWY"] = string.Empty;
            _data["PELNANAZWA"] = string.Empty;
            _data["KRS"] = string.Empty;
            _data["FIRMA"] = 0;
            _data["INFORMACJA"] = string.Empty;
            _data["GRUPACENOWA"] = 0;
            _data["RABATPROC"] = 0;
            _data["IDMIASTO"] = 0;
            _data["IDKRAJ"] = 0;
            _data["IDMANAGERA"] = 0;
            _data["IDTYPKONTRAHENTA"] = 0;
            _data["IDKOLORU"] = -1;
        }

        public override string GeneratorName => "KONTRAHENT_ID";

        /// <summary>
        /// `CallerMemberName` fills `name` with the calling property's name, so the `Skrotnazwy`
        /// getter ends up calling `base.GetValue&lt;string&gt;("Skrotnazwy")`. Renaming a property
        /// therefore changes the key it reads and writes, without any compile error.
        /// </summary>
        private T GetValue<T>([System.Runtime.CompilerServices.CallerMemberName] string name = "") => base.GetValue<T>(name);
        private void SetValue(object value, [System.Runtime.CompilerServices.CallerMemberName] string name = "") => base.SetValue(name, value);

        /// <summary>
        /// Required short name, at most 30 characters; a new instance starts with an empty string.
        /// </summary>
        [Column("SKROTNAZWY")]
        [Required]
        [MaxLength(30)]
        public string Skrotnazwy
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [Column("PELNANAZWA")]
        [Required]
        [MaxLength(250)]
        public string Pelnanazwa
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [Column("ADRES")]
        [MaxLength(250)]
        public string Adres
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [Column("ADRESDOM")]
        [MaxLength(10)]
        public string Adresdom
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [Column("ADRESMIESZKANIE")]
        [MaxLength(10)]
        public string Adresmieszkanie
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [Column("KODPOCZTOWY")]
        [MaxLength(10)]
        public string Kodpocztowy
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [Column("ADRESKOR")]
        [MaxLength(250)]
        public string Adreskor
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [Column("ADRESDOMKOR")]
        [MaxLength(10)]
        public string Adresdomkor
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [Column("ADRESMIESZKANIEKOR")]
        [MaxLength(10)]
        public string Adresmieszkaniekor
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [Column("KODPOCZTOWYKOR")]
        [MaxLength(10)]
        public string Kodpocztowykor
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [Column("NIP")]
        [MaxLength(20)]
        public string Nip
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [Column("PROSTYNIP")]
        [MaxLength(20)]
        public string Prostynip
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [Column("REGON")]
        [MaxLength(13)]
        public string Regon
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [Column("KRS")]
        [MaxLength(10)]
        public string Krs
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [Column("KIERUNEK")]
        [MaxLength(6)]
        public string Kierunek
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [Column("TELEFON1")]
        [MaxLength(20)]
        public string Telefon1
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Required integer that a new instance initialises to 0.
        /// </summary>
        [Column("FIRMA")]
        [Required]
        public int Firma
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        [Column("TELEFON2")]
        [MaxLength(20)]
        public string Telefon2
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [Column("FAX")]
        [MaxLength(20)]
        public string Fax
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [Column("TELEFONKOMORKOWY")]
        [MaxLength(20)]
        public string Telefonkomorkowy
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [Column("WWW")]
        [MaxLength(250)]
        public string Www
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [Column("EMAIL")]
        [MaxLength(80)]
        public string Email
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The only text column here without a `MaxLength` limit.
        /// </summary>
        [Column("UWAGI")]
        public string Uwagi
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [Column("INFORMACJA")]
        [MaxLength(250)]
        public string Informacja
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Required and initialised to 0, so a new record starts in price group 0 until set.
        /// </summary>
        [Column("GRUPACENOWA")]
        [Required]
        public int Grupacenowa
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        [Column("IDFORMYPLATNOSCI")]
        public int Idformyplatnosci
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        [Column("LIMITWARTOSC")]
        public decimal Limitwartosc
        {
            get { return GetValue<decimal>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// When loaded through `SelectSQL`, this never holds the stored -1. That value is replaced
        /// by the configured default term, or by 14, before it reaches the property.
        /// </summary>
        [Column("TERMINPLATNOSCI")]
        public int Terminplatnosci
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        [Column("ODSETKIPROCENT")]
        public decimal Odsetkiprocent
        {
            get { return GetValue<decimal>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Decimal percentage whose default is written as the int 0 in `InitAutoDefaultValues`.
        /// Reading it before any assignment goes through `GetValue&lt;decimal&gt;` on that boxed
        /// int.
        /// </summary>
        [Column("RABATPROC")]
        public decimal Rabatproc
        {
            get { return GetValue<decimal>(); }
            set { SetValue(value); }
        }

        [Column("IDMIASTO")]
        [Required]
        public int Idmiasto
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        [Column("IDWOJEWODZTWO")]
        public int Idwojewodztwo
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        [Column("IDKRAJ")]
        [Required]
        public int Idkraj
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        [Column("IDMIASTOKOR")]
        public int Idmiastokor
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        [Column("IDWOJEWODZTWOKOR")]
        public int Idwojewodztwokor
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        [Column("IDKRAJKOR")]
        public int Idkrajkor
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        [Column("IDMANAGERA")]
        [Required]
        public int Idmanagera
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        [Column("IDTYPKONTRAHENTA")]
        [Required]
        public int Idtypkontrahenta
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        [Column("IDPODGRUPY")]
        public int Idpodgrupy
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        [Column("IDSTATUS")]
        public int Idstatus
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        [Column("IDCENTRALI")]
        public int Idcentrali
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        [Column("ARC")]
        public int Arc
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// `SelectSQL` without an `ID` parameter returns only rows where this is 0. A row with any
        /// other value is reachable only by loading it by `ID`.
        /// </summary>
        [Column("USUNIETY")]
        public int Usuniety
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Defaults to -1 rather than 0, unlike the other integer keys.
        /// </summary>
        [Column("IDKOLORU")]
        public int Idkoloru
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The same `Module.Kontrahent` value is passed as the fixed `IDTABELI` filter for the
        /// `Impeksp` links below.
        /// </summary>
        public override int TableId => Module.Kontrahent;

        public override string SelectSQL(params (string, object)[] p) => $@"
SELECT 
ID,
SKROTNAZWY,
PELNANAZWA,
ADRES,
ADRESDOM,
ADRESMIESZKANIE,
KODPOCZTOWY,
ADRESKOR,
ADRESDOMKOR,
ADRESMIESZKANIEKOR,
KODPOCZTOWYKOR,
NIP,
PROSTYNIP,
REGON,
KRS,
KIERUNEK,
TELEFON1,
FIRMA,
TELEFON2,
FAX,
TELEFONKOMORKOWY,
WWW,
EMAIL,
UWAGI,
INFORMACJA,
GRUPACENOWA,
IDFORMYPLATNOSCI,
LIMITWARTOSC,
CASE WHEN TERMINPLATNOSCI = -1 THEN
  COALESCE(CAST((SELECT FIRST 1 P.WARTFLOAT FROM PARAMETRY P WHERE P.NAME = 'C_KNF_DOMYSLNY_TERMIN_PLATNOSCI') AS INTEGER), 14)
ELSE
  TERMINPLATNOSCI
END TERMINPLATNOSCI,
ODSETKIPROCENT,
RABATPROC,
IDMIASTO,
IDWOJEWODZTWO,
IDKRAJ,
IDMIASTOKOR,
IDWOJEWODZTWOKOR,
IDKRAJKOR,
IDMANAGERA,
IDTYPKONTRAHENTA,
IDPODGRUPY,
STATUS IDSTATUS,
IDCENTRALI,
ARC,
USUNIETY,
IDKOLORU
FROM KONTRAHENT
WHERE 1=1
{(p.HasParam("ID") ? "AND ID = @ID" : "AND USUNIETY = 0")}
ORDER BY ID
";

        /// <summary>
        /// The attribute pairs this record's `Idmiasto` value with the `ID` of a `Slownik` entry.
        /// The region, country and correspondence-address references below follow the same pattern.
        /// </summary>
        [DynamicParam("Idmiasto", "ID")]
        public Slownik Miasto { get; set; }

        [DynamicParam("Idwojewodztwo", "ID")]
        public Slownik Wojewodztwo { get; set; }

        [DynamicParam("Idkraj", "ID")]
        public Slownik Kraj { get; set; }

        [DynamicParam("Idmiastokor", "ID")]
        public Slownik Miastokor { get; set; }

        [DynamicParam("Idwojewodztwokor", "ID")]
        public Slownik Wojewodztwokor { get; set; }

        [DynamicParam("Idkrajkor", "ID")]
        public Slownik Krajkor { get; set; }

        /// <summary>
        /// Unlike the neighbouring references, this one pairs `Idmanagera` with an `Operator`
        /// rather than a `Slownik` entry.
        /// </summary>
        [DynamicParam("Idmanagera", "ID")]
        public Operator Manager { get; set; }

        [DynamicParam("Idtypkontrahenta", "ID")]
        public Slownik Typkontrahenta { get; set; }

        [DynamicParam("Idpodgrupy", "ID")]
        public Slownik Podgrupa { get; set; }

        [DynamicParam("Idstatus", "ID")]
        public Slownik Status { get; set; }

        /// <summary>
        /// A self-reference: `Idcentrali` is paired with the `ID` of another `Kontrahent`.
        /// </summary>
        [DynamicParam("Idcentrali", "ID")]
        public Kontrahent Centrala { get; set; }

        /// <summary>
        /// The pairing runs the other way here: this record's `Id` is matched to `IDLICZ` on the
        /// link rows. `IDTABELI` is fixed to `Module.Kontrahent`, so only links belonging to this
        /// table qualify.
        /// </summary>
        [DynamicParam("Id", "IDLICZ")]
        [StaticParam("IDTABELI", Module.Kontrahent)]
        public Impeksp[] Impeksp { get; set; }

        /// <summary>
        /// Returns the external identifiers linked to this record for one target system and source
        /// version, using only the `Impeksp` array already held in memory. It returns an empty
        /// array rather than null whenever nothing qualifies.
        /// </summary>
        public int[] Idout(int idsystemout, int wersjazrodla)
        {
            if (Impeksp == null || Impeksp.Length == 0)
                return Array.Empty<int>();
            // Keeps only links for the requested system and version whose `Arc` is 0. Links with
            // any other `Arc` value are ignored.
            var powiazania = Array.FindAll(Impeksp, i => i.Idsystemout == idsystemout && i.Wersjazrodla == wersjazrodla && i.Arc == 0);
            if (powiazania == null || powiazania.Length == 0)
                return Array.Empty<int>();

            var list = new List<int>();
            for (int j = 0; j < powiazania.Length; j++)
            {
                // Values that `ToIntDef` turns into 0 or less, including its -1 fallback, are
                // dropped. For example, three matching links converting to 12, -1 and 0 yield
                // `[12]`.
                var idout = powiazania[j].Idout.ToIntDef(-1);
                if (idout > 0)
                {
                    list.Add(idout);
                }
            }

            return list.ToArray();
        }

    }
}
