/*
 * Maps one row of the KSEFKONF table to an entity whose column values live in the inherited _data
 * store, read and written through GetValue and SetValue. The constructor seeds defaults for most
 * required columns. SelectSQL builds the query that loads rows, optionally narrowed to one ID.
 * GetParam reads keyed settings out of the free-text Dodatkowe column through a lazily built
 * dictionary, which the Dodatkowe setter discards on every write.
 */
using static ZalleVia.Utils;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZalleVia.Entities
{
    [Table("KSEFKONF")]
    public class Ksefkonf : DbEntity
    {
        /// <summary>
        /// ResetModifiedColumns is called after the defaults are written, so it acts on the fully
        /// seeded state rather than on an empty one.
        /// </summary>
        public Ksefkonf()
        {
            InitAutoDefaultValues();
            ResetModifiedColumns();
        }
        /// <summary>
        /// Required text columns are seeded with empty strings, while AUTHTYPE and the two operator
        /// identifiers start at -1; QRLINK, DODATKOWE and the three byte-array columns get no entry
        /// here.
        /// </summary>
        private void InitAutoDefaultValues()
        {
            _data["NAZWA"] = string.Empty;
            _data["URL"] = string.Empty;
            _data["IDENTTYPE"] = string.Empty;
            _data["IDENTVALUE"] = string.Empty;
            _data["AUTHTYPE"] = -1;
            _data["TOKEN"] = string.Empty;
            _data["CERTPASS"] = string.Empty;
            _data["USUNIETY"] = 0;
            // DATADOD and DATAMOD come from two separate DateTime.Now calls in local time, so on a
            // new object they agree only to within the time between the two statements.
            _data["DATADOD"] = DateTime.Now;
            _data["IDOPERATORADOD"] = -1;
            _data["DATAMOD"] = DateTime.Now;
            _data["IDOPERATORAMOD"] = -1;

        }

        public override string GeneratorName
        {
            get { return "KSEFKONF_ID"; }
        }

        [Column("NAZWA"), Required, MaxLength(250)]
        public string Nazwa
        {
            get { return GetValue<string>("Nazwa"); }
            set { SetValue("Nazwa", value); }
        }

        [Column("URL"), Required, MaxLength(250)]
        public string Url
        {
            get { return GetValue<string>("Url"); }
            set { SetValue("Url", value); }
        }

        [Column("QRLINK"), Required, MaxLength(50)]
        public string Qrlink
        {
            get { return GetValue<string>("Qrlink"); }
            set { SetValue("Qrlink", value); }
        }

        [Column("IDENTTYPE"), Required, MaxLength(20)]
        public string Identtype
        {
            get { return GetValue<string>("Identtype"); }
            set { SetValue("Identtype", value); }
        }

        [Column("IDENTVALUE"), Required, MaxLength(50)]
        public string Identvalue
        {
            get { return GetValue<string>("Identvalue"); }
            set { SetValue("Identvalue", value); }
        }

        [Column("AUTHTYPE"), Required]
        public int Authtype
        {
            get { return GetValue<int>("Authtype"); }
            set { SetValue("Authtype", value); }
        }

        [Column("TOKEN"), Required, MaxLength(250)]
        public string Token
        {
            get { return GetValue<string>("Token"); }
            set { SetValue("Token", value); }
        }

        /// <summary>
        /// This and the next two binary columns carry no Required attribute and receive no value in
        /// the constructor.
        /// </summary>
        [Column("TOKENCERT")]        
        public byte[] Tokencert
        {
            get { return GetValue<byte[]>("Tokencert"); }
            set { SetValue("Tokencert", value); }
        }

        [Column("CERT")]        
        public byte[] Cert
        {
            get { return GetValue<byte[]>("Cert"); }
            set { SetValue("Cert", value); }
        }

        [Column("CERTKEY")]        
        public byte[] Certkey
        {
            get { return GetValue<byte[]>("Certkey"); }
            set { SetValue("Certkey", value); }
        }

        [Column("CERTPASS"), Required, MaxLength(80)]
        public string Certpass
        {
            get { return GetValue<string>("Certpass"); }
            set { SetValue("Certpass", value); }
        }

        [Column("DODATKOWE")]        
        public string Dodatkowe
        {
            get { return GetValue<string>("Dodatkowe"); }
            // Clearing the cached dictionary makes the next GetParam call reparse the new text
            // instead of answering from the previous value.
            set { SetValue("Dodatkowe", value); dodatkowe = null; }
        }

        [Column("USUNIETY"), Required]
        public int Usuniety
        {
            get { return GetValue<int>("Usuniety"); }
            set { SetValue("Usuniety", value); }
        }

        [Column("DATADOD"), Required]
        public DateTime Datadod
        {
            get { return GetValue<DateTime>("Datadod"); }
            set { SetValue("Datadod", value); }
        }

        [Column("IDOPERATORADOD"), Required]
        public int Idoperatoradod
        {
            get { return GetValue<int>("Idoperatoradod"); }
            set { SetValue("Idoperatoradod", value); }
        }

        [Column("DATAMOD"), Required]
        public DateTime Datamod
        {
            get { return GetValue<DateTime>("Datamod"); }
            set { SetValue("Datamod", value); }
        }

        [Column("IDOPERATORAMOD"), Required]
        public int Idoperatoramod
        {
            get { return GetValue<int>("Idoperatoramod"); }
            set { SetValue("Idoperatoramod", value); }
        }

        public override int TableId
        {
            get { return 126; }
        }

        public override string SelectSQL(params (string, object)[] p)
        {
            return 
@"
SELECT 
ID, 
NAZWA, 
URL, 
QRLINK,
IDENTTYPE, 
IDENTVALUE, 
AUTHTYPE, 
TOKEN,  
TOKENCERT, 
CERT, 
CERTKEY, 
CERTPASS, 
DODATKOWE,
USUNIETY,
DATADOD, 
IDOPERATORADOD, 
DATAMOD, 
IDOPERATORAMOD
FROM KSEFKONF
WHERE 0=0
" + (p.HasParam("ID") ? "AND ID = @ID" : "") + @"
";
        }
        /// <summary>
        /// Parses Dodatkowe with StringList.ToDictionaryNL only when the cache is null, which
        /// happens on the first call after construction or after the setter runs. It then looks the
        /// key up in that cached dictionary and passes def to Get as the fallback.
        /// </summary>
        public string GetParam(string key, string def = "")
        {
            if (dodatkowe == null)
            {
                dodatkowe = StringList.ToDictionaryNL(Dodatkowe);
            }
            return dodatkowe.Get(key, def);  
        }
        /// <summary>
        /// Per-instance cache for GetParam; null marks it as not yet built from the current
        /// Dodatkowe text.
        /// </summary>
        Dictionary<string, string>? dodatkowe = null;

    }
}
