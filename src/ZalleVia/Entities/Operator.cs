/*
 * Operator entity read from OPERATOR, carrying first name, surname and login.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZalleVia.Entities
{
    [Table("OPERATOR")]
    public class Operator : DbEntity
    {
        /// <summary>
        /// TableId is 0 here, while Towar returns Module.Towar.
        /// </summary>
        public override int TableId => 0;
        public override string TableName => "OPERATOR";

        [MaxLength(60)]
        public string Imie { get => GetValue<string>("Imie"); set => SetValue("Imie", value); }
        [MaxLength(60)]
        public string Nazwisko { get => GetValue<string>("Nazwisko"); set => SetValue("Nazwisko", value); }
        [MaxLength(30)]
        public string Exxlogin { get => GetValue<string>("Exxlogin"); set => SetValue("Exxlogin", value); }

        /// <summary>
        /// WHERE 0=0 lets the optional ID filter start with AND, and without ID every operator is
        /// returned.
        /// </summary>
        public override string SelectSQL(params (string Name, object Value)[] p) => $@"
SELECT ID, IMIE, NAZWISKO, EXXLOGIN FROM OPERATOR
WHERE 0=0
{(p.HasParam("ID") ? "AND ID = @ID" : "")}";
    }
}
