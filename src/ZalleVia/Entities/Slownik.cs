/*
 * Generic dictionary row with a name plus an integer and a string value; Towar and Zamdetail
 * resolve units, VAT rates and groups through it.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZalleVia.Entities
{
    [Table("SLOWNIK")]
    public class Slownik : DbEntity
    {
        public override int TableId => 0;
        public override string TableName => "SLOWNIK";

        public string Nazwa { get => GetValue<string>("Nazwa"); set => SetValue("Nazwa", value); }
        public int Infointeger { get => GetValue<int>("Infointeger"); set => SetValue("Infointeger", value); }
        public string Infostring { get => GetValue<string>("Infostring"); set => SetValue("Infostring", value); }

        /// <summary>
        /// Only ID narrows this query, so without it every SLOWNIK row is returned.
        /// </summary>
        public override string SelectSQL(params (string Name, object Value)[] p) => $@"
SELECT ID, NAZWA, INFOINTEGER, INFOSTRING FROM SLOWNIK
WHERE 0=0
{(p.HasParam("ID") ? "AND ID = @ID" : "")}";
    }
}
