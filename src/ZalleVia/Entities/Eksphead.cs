/*
 * Represents one EKSPHEAD row and reads it back with counts and labels computed in SQL. The
 * constructor writes defaults into _data and only then calls ResetModifiedColumns. Properties go
 * through GetValue and SetValue by name, and SelectSQL supplies the matching aliases.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZalleVia.Entities
{
    [Table("EKSPHEAD")]
    public class Eksphead : DbEntity
    {
        public Eksphead()
        {
            InitAutoDefaultValues();
            ResetModifiedColumns();
        }

        void InitAutoDefaultValues()
        {
            // DateTime.Now is read at construction, so a new head defaults to the moment the
            // object was created.
            _data["DATA"] = DateTime.Now;
            _data["WAZNY"] = 0;
            _data["EKSPHEAD_CNT"] = 0;
            _data["IDOPERATORA"] = -1;
        }

        public override string GeneratorName => "EKSPHEAD_ID";

        [Column("DATA")]
        public DateTime Data
        {
            get { return GetValue<DateTime>("Data"); }
            set { SetValue("Data", value); }
        }

        [Column("WAZNY")]
        [Required]
        public int Wazny
        {
            get { return GetValue<int>("Wazny"); }
            set { SetValue("Wazny", value); }
        }

        [Column("EKSPHEAD_CNT")]
        public int Eksphead_cnt
        {
            get { return GetValue<int>("Eksphead_cnt"); }
            set { SetValue("Eksphead_cnt", value); }
        }

        [Column("IDOPERATORA")]
        public int Idoperatora
        {
            get { return GetValue<int>("Idoperatora"); }
            set { SetValue("Idoperatora", value); }
        }

        [Column("EKSPDETAIL_CNT")]
        public int Ekspdetail_cnt
        {
            get { return GetValue<int>("Ekspdetail_cnt"); }
            set { SetValue("Ekspdetail_cnt", value); }
        }

        [Column("OPERATOR")]
        [MaxLength(121)]
        public string Operator
        {
            get { return GetValue<string>("Operator"); }
            set { SetValue("Operator", value); }
        }

        [Column("EKSPHEAD_DODATKOWE")]
        public string Eksphead_dodatkowe
        {
            get { return GetValue<string>("Eksphead_dodatkowe"); }
            set { SetValue("Eksphead_dodatkowe", value); }
        }

        public override int TableId => 82;

        /// <summary>
        /// WAZNY is 1 when WAZNOSC is 0 or when CURRENT_TIMESTAMP - EH.DATA is still below WAZNOSC;
        /// for example, WAZNOSC 2 with a difference of 3 gives 0. EKSPDETAIL_CNT counts only STATUS
        /// 0 details, the same rows the Ekspdetail filter returns. The IDEKSPKONF clause is
        /// appended with + and also keeps only STATUS 0 heads.
        /// </summary>
        public override string SelectSQL(params (string, object)[] p) => $@"
SELECT
    EH.ID, 
    EH.DATA,
    CASE WHEN
    (WAZNOSC = 0) OR
    CURRENT_TIMESTAMP - EH.DATA < WAZNOSC
    THEN 1 ELSE 0 END WAZNY,
    EH.ILOSCPOZYCJI EKSPHEAD_CNT,
    EH.IDOPERATORA,
    (SELECT COUNT(ED.ID) FROM EKSPDETAIL ED WHERE ED.IDEKSPHEAD = EH.ID AND ED.STATUS = 0) EKSPDETAIL_CNT,
    O.IMIE || ' ' || O.NAZWISKO OPERATOR,
    COALESCE(EH.DODATKOWE, '') EKSPHEAD_DODATKOWE
FROM EKSPHEAD EH
JOIN EKSPKONF EK ON EK.ID = EH.IDEKSPKONF
LEFT JOIN OPERATOR O ON O.ID = EH.IDOPERATORA
WHERE 0=0
" + (p.HasParam("IDEKSPKONF") ? " AND EH.IDEKSPKONF = @IDEKSPKONF AND EH.STATUS = 0" : "") + @"
ORDER BY EH.DATA
";
    }
}
