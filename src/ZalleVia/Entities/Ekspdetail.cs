/*
 * Maps EKSPDETAIL rows, each pointing at one record through IDREKORDU and IDTABELI, to an entity
 * whose extra columns are filled by a single SELECT. SelectSQL joins the owning EKSPHEAD, its
 * EKSPKONF and the head's operator. It then LEFT JOINs KONTRAHENT, ZAMHEAD, TOWARY and FAKHEAD,
 * all on IDREKORDU, and a CASE on IDTABELI picks which joined table feeds each REKORD_* alias.
 * Every property reads and writes by name through GetValue and SetValue, and each Column attribute
 * names one alias of that query.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZalleVia.Entities
{
    [Table("EKSPDETAIL")]
    public class Ekspdetail : DbEntity
    {
        public Ekspdetail()
        {
            // InitAutoDefaultValues sets nothing for this entity but still runs ahead of
            // ResetModifiedColumns, keeping the same constructor order as the sibling entities.
            InitAutoDefaultValues();
            ResetModifiedColumns();
        }

        void InitAutoDefaultValues()
        {
        }

        public override string GeneratorName => "EKSPDETAIL_ID";

        [Column("IDREKORDU")]
        public int Idrekordu
        {
            get { return GetValue<int>("Idrekordu"); }
            set { SetValue("Idrekordu", value); }
        }

        [Column("IDTABELI")]
        public int Idtabeli
        {
            get { return GetValue<int>("Idtabeli"); }
            set { SetValue("Idtabeli", value); }
        }

        /// <summary>
        /// Comes from the owning EKSPHEAD row through the IDEKSPHEAD join, not from EKSPDETAIL
        /// itself; the same holds for Eksphead_idoperatora.
        /// </summary>
        [Column("EKSPHEAD_DATA")]
        public DateTime Eksphead_data
        {
            get { return GetValue<DateTime>("Eksphead_data"); }
            set { SetValue("Eksphead_data", value); }
        }

        [Column("EKSPHEAD_IDOPERATORA")]
        public int Eksphead_idoperatora
        {
            get { return GetValue<int>("Eksphead_idoperatora"); }
            set { SetValue("Eksphead_idoperatora", value); }
        }

        /// <summary>
        /// Built as IMIE || ' ' || NAZWISKO of the head's operator; when the LEFT JOIN finds no
        /// operator the result is NULL, since concatenating NULL gives NULL.
        /// </summary>
        [Column("EKSPHEAD_OPERATOR")]
        [MaxLength(121)]
        public string Eksphead_operator
        {
            get { return GetValue<string>("Eksphead_operator"); }
            set { SetValue("Eksphead_operator", value); }
        }

        /// <summary>
        /// The table is chosen by IDTABELI: 25 takes KONTRAHENT.SKROTNAZWY, 52 ZAMHEAD.NUMERSTR, 42
        /// TOWARY.SKROTNAZWY and 4 FAKHEAD.NUMER_STR; any other IDTABELI yields NULL because the
        /// CASE has no ELSE.
        /// </summary>
        [Column("REKORD_KOD")]
        [MaxLength(30)]
        public string Rekord_kod
        {
            get { return GetValue<string>("Rekord_kod"); }
            set { SetValue("Rekord_kod", value); }
        }

        [Column("REKORD_USUNIETY")]
        public int Rekord_usuniety
        {
            get { return GetValue<int>("Rekord_usuniety"); }
            set { SetValue("Rekord_usuniety", value); }
        }

        /// <summary>
        /// A constant per table in the query: 1 only for IDTABELI 52, and 0 for 25, 42 and 4.
        /// </summary>
        [Column("REKORD_BLOKADA")]
        public int Rekord_blokada
        {
            get { return GetValue<int>("Rekord_blokada"); }
            set { SetValue("Rekord_blokada", value); }
        }

        [Column("REKORD_ILOSCPOZYCJI")]
        public int Rekord_iloscpozycji
        {
            get { return GetValue<int>("Rekord_iloscpozycji"); }
            set { SetValue("Rekord_iloscpozycji", value); }
        }

        /// <summary>
        /// For IDTABELI 52 this counts the ZAMHEAD row's ZAMDETAIL lines with USUNIETY, ARC and
        /// ANULOWANY all 0 and IDWARIANTU null or not positive, since COALESCE turns NULL into -1.
        /// Example: one plain line, one with IDWARIANTU 7 and one with ARC 1 give 1. The other
        /// three tables report 1.
        /// </summary>
        [Column("REKORD_ILOSCPOZYCJI2")]
        public int Rekord_iloscpozycji2
        {
            get { return GetValue<int>("Rekord_iloscpozycji2"); }
            set { SetValue("Rekord_iloscpozycji2", value); }
        }

        [Column("REKORD_STATUS")]
        public int Rekord_status
        {
            get { return GetValue<int>("Rekord_status"); }
            set { SetValue("Rekord_status", value); }
        }

        [Column("REKORD_STAN")]
        public int Rekord_stan
        {
            get { return GetValue<int>("Rekord_stan"); }
            set { SetValue("Rekord_stan", value); }
        }

        [Column("REKORD_EXXLOGIN")]
        [MaxLength(30)]
        public string Rekord_exxlogin
        {
            get { return GetValue<string>("Rekord_exxlogin"); }
            set { SetValue("Rekord_exxlogin", value); }
        }

        /// <summary>
        /// Taken from the operator linked to the record: KONTRAHENT through IDMANAGERA, the other
        /// three tables through IDOPERATORA; Rekord_exxlogin follows the same choice.
        /// </summary>
        [Column("REKORD_HASLO")]
        [MaxLength(50)]
        public string Rekord_haslo
        {
            get { return GetValue<string>("Rekord_haslo"); }
            set { SetValue("Rekord_haslo", value); }
        }

        /// <summary>
        /// For 25 and 42 this is the IDOUT of the IMPEKSP row with the lowest IDIMPEKSP for this
        /// record and table. The IMPEKSP rows are narrowed by IDSYSTEMOUT and WERSJAZRODLA only
        /// when those parameters are passed. For 52, ZH.EXXID is turned into text by prefixing '';
        /// 4 gives an empty string.
        /// </summary>
        [Column("REKORD_EXXID")]
        [MaxLength(100)]
        public string Rekord_exxid
        {
            get { return GetValue<string>("Rekord_exxid"); }
            set { SetValue("Rekord_exxid", value); }
        }

        /// <summary>
        /// Same IMPEKSP lookup as Rekord_exxid but reading NUMERDOK; 52 uses ZAMHEAD.NUMEREXX.
        /// </summary>
        [Column("REKORD_EXXKOD")]
        [MaxLength(250)]
        public string Rekord_exxkod
        {
            get { return GetValue<string>("Rekord_exxkod"); }
            set { SetValue("Rekord_exxkod", value); }
        }

        /// <summary>
        /// 1 marks the tables whose EXX values come from IMPEKSP (25 and 42), and 0 the others.
        /// </summary>
        [Column("REKORD_IMPEKSP")]
        public int Rekord_impeksp
        {
            get { return GetValue<int>("Rekord_impeksp"); }
            set { SetValue("Rekord_impeksp", value); }
        }

        public override int TableId => 83;

        public override string SelectSQL(params (string, object)[] p) => $@"
SELECT 
-- EKSPDETAIL
ED.ID, 
ED.IDREKORDU,
ED.IDTABELI,
-- EKSPHEAD
EH.DATA EKSPHEAD_DATA,
EH.IDOPERATORA EKSPHEAD_IDOPERATORA,
OE.IMIE || ' ' || OE.NAZWISKO EKSPHEAD_OPERATOR,  
-- EKSPORTOWANA TABELA
CASE ED.IDTABELI
  WHEN 25 THEN KH.SKROTNAZWY
  WHEN 52 THEN ZH.NUMERSTR
  WHEN 42 THEN TW.SKROTNAZWY
  WHEN 4  THEN FH.NUMER_STR
END REKORD_KOD,
CASE ED.IDTABELI
  WHEN 25 THEN KH.USUNIETY
  WHEN 52 THEN ZH.USUNIETY
  WHEN 42 THEN TW.USUNIETY
  WHEN 4  THEN FH.USUNIETY
END REKORD_USUNIETY,
CASE ED.IDTABELI
  WHEN 25 THEN 0
  WHEN 52 THEN 1
  WHEN 42 THEN 0
  WHEN 4  THEN 0
END REKORD_BLOKADA,
CASE ED.IDTABELI
  WHEN 25 THEN 1
  WHEN 52 THEN ZH.ILOSCPOZYCJI
  WHEN 42 THEN 1
  WHEN 4  THEN 1
END REKORD_ILOSCPOZYCJI,
CASE ED.IDTABELI
  WHEN 25 THEN 1
  WHEN 52 THEN (SELECT COUNT(ZD.ID) FROM ZAMDETAIL ZD WHERE ZD.IDHEAD = ZH.ID AND ZD.USUNIETY = 0 AND ZD.ARC = 0 AND ZD.ANULOWANY = 0 AND (COALESCE(ZD.IDWARIANTU, -1) <= 0))
  WHEN 42 THEN 1
  WHEN 4  THEN 1
END REKORD_ILOSCPOZYCJI2,
CASE ED.IDTABELI
  WHEN 25 THEN 0
  WHEN 52 THEN ZH.STATUS
  WHEN 42 THEN 0
  WHEN 4  THEN 0
END REKORD_STATUS,
CASE ED.IDTABELI
  WHEN 25 THEN 0
  WHEN 52 THEN ZH.STAN
  WHEN 42 THEN 0
  WHEN 4  THEN 0
END REKORD_STAN,
CASE ED.IDTABELI
  WHEN 25 THEN OKH.EXXLOGIN
  WHEN 52 THEN OZH.EXXLOGIN
  WHEN 42 THEN OTW.EXXLOGIN
  WHEN 4  THEN OFH.EXXLOGIN
END REKORD_EXXLOGIN,
CASE ED.IDTABELI
  WHEN 25 THEN OKH.HASLO
  WHEN 52 THEN OZH.HASLO
  WHEN 42 THEN OTW.HASLO
  WHEN 4  THEN OFH.HASLO
END REKORD_HASLO,
CASE ED.IDTABELI
  WHEN 25 THEN (SELECT FIRST 1 I.IDOUT FROM IMPEKSP I WHERE I.IDLICZ = ED.IDREKORDU AND I.IDTABELI = ED.IDTABELI {(p.HasParam("IDSYSTEMOUT") ? "AND I.IDSYSTEMOUT = @IDSYSTEMOUT" : "")} {(p.HasParam("WERSJAZRODLA") ? "AND I.WERSJAZRODLA = @WERSJAZRODLA" : "")} ORDER BY I.IDIMPEKSP)
  WHEN 52 THEN '' || ZH.EXXID
  WHEN 42 THEN (SELECT FIRST 1 I.IDOUT FROM IMPEKSP I WHERE I.IDLICZ = ED.IDREKORDU AND I.IDTABELI = ED.IDTABELI {(p.HasParam("IDSYSTEMOUT") ? "AND I.IDSYSTEMOUT = @IDSYSTEMOUT" : "")} {(p.HasParam("WERSJAZRODLA") ? "AND I.WERSJAZRODLA = @WERSJAZRODLA" : "")} ORDER BY I.IDIMPEKSP)
  WHEN 4  THEN ''
END REKORD_EXXID,
CASE ED.IDTABELI
  WHEN 25 THEN (SELECT FIRST 1 I.NUMERDOK FROM IMPEKSP I WHERE I.IDLICZ = ED.IDREKORDU AND I.IDTABELI = ED.IDTABELI {(p.HasParam("IDSYSTEMOUT") ? "AND I.IDSYSTEMOUT = @IDSYSTEMOUT" : "")} {(p.HasParam("WERSJAZRODLA") ? "AND I.WERSJAZRODLA = @WERSJAZRODLA" : "")} ORDER BY I.IDIMPEKSP)
  WHEN 52 THEN ZH.NUMEREXX
  WHEN 42 THEN (SELECT FIRST 1 I.NUMERDOK FROM IMPEKSP I WHERE I.IDLICZ = ED.IDREKORDU AND I.IDTABELI = ED.IDTABELI {(p.HasParam("IDSYSTEMOUT") ? "AND I.IDSYSTEMOUT = @IDSYSTEMOUT" : "")} {(p.HasParam("WERSJAZRODLA") ? "AND I.WERSJAZRODLA = @WERSJAZRODLA" : "")} ORDER BY I.IDIMPEKSP)
  WHEN 4  THEN ''
END REKORD_EXXKOD,
CASE ED.IDTABELI
  WHEN 25 THEN 1
  WHEN 52 THEN 0
  WHEN 42 THEN 1
  WHEN 4  THEN 0
END REKORD_IMPEKSP
FROM EKSPDETAIL ED
JOIN EKSPHEAD EH ON EH.ID = ED.IDEKSPHEAD
JOIN EKSPKONF EK ON EK.ID = EH.IDEKSPKONF
LEFT JOIN OPERATOR OE ON OE.ID = EH.IDOPERATORA
LEFT JOIN KONTRAHENT KH ON KH.ID = ED.IDREKORDU
LEFT JOIN ZAMHEAD ZH ON ZH.ID = ED.IDREKORDU
LEFT JOIN TOWARY TW ON TW.ID = ED.IDREKORDU
LEFT JOIN FAKHEAD FH ON FH.ID = ED.IDREKORDU
LEFT JOIN OPERATOR OKH ON OKH.ID = KH.IDMANAGERA
LEFT JOIN OPERATOR OZH ON OZH.ID = ZH.IDOPERATORA
LEFT JOIN OPERATOR OTW ON OTW.ID = TW.IDOPERATORA
LEFT JOIN OPERATOR OFH ON OFH.ID = FH.IDOPERATORA
WHERE 0=0
{(p.HasParam("IDEKSPHEAD") ? "AND ED.IDEKSPHEAD = @IDEKSPHEAD AND ED.STATUS = 0" : "")}
ORDER BY ED.ID
";
    }
}
