/*
 * Maps one IMPEKSP row through the same _data-backed GetValue and SetValue pattern as the other
 * entities here, with IDIMPEKSP read back under the alias ID. Fakhead.IdOut searches arrays of
 * these rows by Idsystemout and Wersjazrodla and converts the matching Idout text.
 */
using ZalleVia.Entities;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZalleVia.Entities
{
    [Table("IMPEKSP")]
    public class Impeksp : DbEntity 
    {
        public Impeksp() 
        {
             InitAutoDefaultValues();
             ResetModifiedColumns();
        }
    
        /// <summary>
        /// Seeds all five Required columns. Numerdok, Wersjazrodla and Arc get no default.
        /// </summary>
        private void InitAutoDefaultValues()
        {
            _data["IDTABELI"] = 0;
            _data["IDLICZ"] = 0;
            _data["IDSYSTEMOUT"] = 0;
            _data["IDOUT"] = "";
            _data["IDTABELIOUT"] = 0;
        }
    
        public override string GeneratorName => "IMPEKSP_ID";
    
        [Column("IDTABELI")]
        [Required]
        public int Idtabeli
        {
            get => GetValue<int>("Idtabeli");
            set => SetValue("Idtabeli", value);
        }

        [Column("IDLICZ")]
        [Required]
        public int Idlicz
        {
            get => GetValue<int>("Idlicz");
            set => SetValue("Idlicz", value);
        }

        [Column("IDSYSTEMOUT")]
        [Required]
        public int Idsystemout
        {
            get => GetValue<int>("Idsystemout");
            set => SetValue("Idsystemout", value);
        }

        [Column("IDOUT")]
        [Required]
        [MaxLength(100)]
        public string Idout
        {
            get => GetValue<string>("Idout");
            set => SetValue("Idout", value);
        }

        [Column("IDTABELIOUT")]
        [Required]
        public int Idtabeliout
        {
            get => GetValue<int>("Idtabeliout");
            set => SetValue("Idtabeliout", value);
        }

        [Column("NUMERDOK")]
        [MaxLength(50)]
        public string Numerdok
        {
            get => GetValue<string>("Numerdok");
            set => SetValue("Numerdok", value);
        }

        [Column("WERSJAZRODLA")]
        public int Wersjazrodla
        {
            get => GetValue<int>("Wersjazrodla");
            set => SetValue("Wersjazrodla", value);
        }

        [Column("ARC")]
        public int Arc
        {
            get => GetValue<int>("Arc");
            set => SetValue("Arc", value);
        }

        public override int TableId { get => 1000; }

        /// <summary>
        /// Every filter is optional, and each one present adds an AND after WHERE 0=0. An empty p
        /// returns the whole table, and a p with IDTABELI and IDLICZ returns only rows matching
        /// both. COALESCE turns a null ARC into 0, so the int Arc getter has a number to read.
        /// ORDER BY 1 sorts by the first column, the ID alias.
        /// </summary>
        public override string SelectSQL(params (string, object)[] p) => $@"
SELECT 
IDIMPEKSP ID, 
IDTABELI, 
IDLICZ,
IDSYSTEMOUT, 
IDOUT,
IDTABELIOUT, 
NUMERDOK, 
WERSJAZRODLA, 
COALESCE(ARC, 0) ARC
FROM IMPEKSP
WHERE 0=0
{(p.HasParam("ID") ? $"AND IDIMPEKSP = @ID" : "")}
{(p.HasParam("IDTABELI") ? "AND IDTABELI = @IDTABELI" : "")}
{(p.HasParam("IDLICZ") ? "AND IDLICZ = @IDLICZ" : "")}
{(p.HasParam("IDSYSTEMOUT") ? "AND IDSYSTEMOUT = @IDSYSTEMOUT" : "")}
{(p.HasParam("NUMERDOK") ? "AND NUMERDOK = @NUMERDOK" : "")}
{(p.HasParam("WERSJAZRODLA") ? "AND WERSJAZRODLA = @WERSJAZRODLA" : "")}
ORDER BY 1
";

    }
}
