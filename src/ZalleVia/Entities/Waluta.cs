/*
 * Currency row from WALUTY with its code and symbol; Zamdetail resolves it through Idwaluty.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZalleVia.Entities
{
    [Table("WALUTY")]
    public class Waluta : DbEntity
    {
        public override int TableId => 0;
        public override string TableName => "WALUTY";

        [MaxLength(3)]
        public string Kod { get => GetValue<string>("Kod"); set => SetValue("Kod", value); }
        [MaxLength(10)]
        public string Symbol { get => GetValue<string>("Symbol"); set => SetValue("Symbol", value); }

        /// <summary>
        /// Without ID every currency is returned, in whatever order the database gives, because
        /// there is no ORDER BY.
        /// </summary>
        public override string SelectSQL(params (string Name, object Value)[] p) => $@"
SELECT ID, KOD, SYMBOL FROM WALUTY
WHERE 0=0
{(p.HasParam("ID") ? "AND ID = @ID" : "")}";
    }
}
