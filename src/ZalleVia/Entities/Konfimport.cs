/*
 * Maps one KONFIMPORT row through the _data-backed GetValue and SetValue pattern, plus helpers
 * that derive values from it. ImportOd turns Okresanalizy into a start date. The INFOBLOB text is
 * parsed once into a string dictionary that GetParam reads, and the IdCennika and OpisTowaruDo
 * helpers turn its entries into integers. Assigning Infoblob drops the parsed dictionary, so the
 * next GetParam parses the new text.
 */
using ZalleVia.Entities;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZalleVia.Entities
{
    [Table("KONFIMPORT")]
    public class Konfimport : DbEntity 
    {
        public Konfimport() 
        {
             InitAutoDefaultValues();
             ResetModifiedColumns();
        }
    
        /// <summary>
        /// Only IDGRUPY (-1) and MAGAZYNWZORZEC get defaults. Every other column is left unset
        /// until assigned or loaded.
        /// </summary>
        private void InitAutoDefaultValues()
        {
            _data["IDGRUPY"] = -1;
            _data["MAGAZYNWZORZEC"] = "";
        }
    
        public override string GeneratorName => "KONFIMPORT_ID";
    
        [Column("TYPPROGRAMU")]
        public int Typprogramu
        {
            get => GetValue<int>("Typprogramu");
            set => SetValue("Typprogramu", value);
        }

        [Column("SERWER")]
        [MaxLength(255)]
        public string Serwer
        {
            get => GetValue<string>("Serwer");
            set => SetValue("Serwer", value);
        }

        [Column("SCIEZKA")]
        [MaxLength(255)]
        public string Sciezka
        {
            get => GetValue<string>("Sciezka");
            set => SetValue("Sciezka", value);
        }

        [Column("NAZWAPLIKU")]
        [MaxLength(255)]
        public string Nazwapliku
        {
            get => GetValue<string>("Nazwapliku");
            set => SetValue("Nazwapliku", value);
        }

        [Column("LOGIN")]
        [MaxLength(255)]
        public string Login
        {
            get => GetValue<string>("Login");
            set => SetValue("Login", value);
        }

        [Column("HASLO")]
        [MaxLength(255)]
        public string Haslo
        {
            get => GetValue<string>("Haslo");
            set => SetValue("Haslo", value);
        }

        [Column("OPCJE")]
        public int Opcje
        {
            get => GetValue<int>("Opcje");
            set => SetValue("Opcje", value);
        }

        [Column("OPCJEIMPORTU")]
        public int Opcjeimportu
        {
            get => GetValue<int>("Opcjeimportu");
            set => SetValue("Opcjeimportu", value);
        }

        [Column("OPCJEAKTUALIZACJI")]
        public int Opcjeaktualizacji
        {
            get => GetValue<int>("Opcjeaktualizacji");
            set => SetValue("Opcjeaktualizacji", value);
        }

        [Column("OKRESANALIZY")]
        public int Okresanalizy
        {
            get => GetValue<int>("Okresanalizy");
            set => SetValue("Okresanalizy", value);
        }

        [Column("NAZWASKROTKON")]
        [MaxLength(255)]
        public string Nazwaskrotkon
        {
            get => GetValue<string>("Nazwaskrotkon");
            set => SetValue("Nazwaskrotkon", value);
        }

        [Column("KATALOG1")]
        [MaxLength(255)]
        public string Katalog1
        {
            get => GetValue<string>("Katalog1");
            set => SetValue("Katalog1", value);
        }

        [Column("KATALOG2")]
        [MaxLength(255)]
        public string Katalog2
        {
            get => GetValue<string>("Katalog2");
            set => SetValue("Katalog2", value);
        }

        [Column("WERSJAZRODLA")]
        public int Wersjazrodla
        {
            get => GetValue<int>("Wersjazrodla");
            set => SetValue("Wersjazrodla", value);
        }

        [Column("MAGAZYNDEF")]
        [MaxLength(250)]
        public string Magazyndef
        {
            get => GetValue<string>("Magazyndef");
            set => SetValue("Magazyndef", value);
        }

        [Column("FIRMA")]
        [MaxLength(250)]
        public string Firma
        {
            get => GetValue<string>("Firma");
            set => SetValue("Firma", value);
        }

        [Column("WYROZNIK")]
        [MaxLength(250)]
        public string Wyroznik
        {
            get => GetValue<string>("Wyroznik");
            set => SetValue("Wyroznik", value);
        }

        [Column("IDGRUPY")]
        public int Idgrupy
        {
            get => GetValue<int>("Idgrupy");
            set => SetValue("Idgrupy", value);
        }

        [Column("MAGAZYNWZORZEC")]
        [MaxLength(250)]
        public string Magazynwzorzec
        {
            get => GetValue<string>("Magazynwzorzec");
            set => SetValue("Magazynwzorzec", value);
        }

        /// <summary>
        /// The setter also nulls the cached infoblob dictionary. Without that, GetParam would keep
        /// answering from the text parsed before the change.
        /// </summary>
        [Column("INFOBLOB")]
        public string Infoblob
        {
            get => GetValue<string>("Infoblob");
            set { SetValue("Infoblob", value); infoblob = null; }
        }

        public override int TableId { get => 1000; }

        public override string SelectSQL(params (string, object)[] p) => $@"
SELECT
IDKONFIMPORT ID, 
TYPPROGRAMU, 
SERWER,
SCIEZKA, 
NAZWAPLIKU, 
LOGIN, 
COALESCE(HASLO, '') HASLO, 
OPCJE, 
OPCJEIMPORTU,
OPCJEAKTUALIZACJI, 
OKRESANALIZY, 
NAZWASKROTKON, 
KATALOG1,
KATALOG2, 
WERSJAZRODLA, 
MAGAZYNDEF, 
FIRMA, 
WYROZNIK, 
IDGRUPY, 
MAGAZYNWZORZEC, 
INFOBLOB
FROM KONFIMPORT
WHERE 0=0
{(p.HasParam("ID") ? $"AND IDKONFIMPORT = @ID" : "")}
";
        /// <summary>
        /// Gives the start date from Okresanalizy, which is read through the indexer and unboxed,
        /// so the stored value has to be a boxed int. A value of zero or more means whole months
        /// back from the first of the current month. On the 17th, AddDays(-16) reaches day 1, and n
        /// = 2 then moves two months earlier.
        /// </summary>
        public DateTime ImportOd()
        {
            var n = (int)this["Okresanalizy"];
            // Zero counts as months, so n = 0 gives the first of this month. A negative n counts
            // days back from today instead, so n = -30 gives the date 30 days ago.
            if (n >= 0)
                return DateTime.Today.AddDays(-DateTime.Today.Day + 1).AddMonths(-n);
            else
                return DateTime.Today.AddDays(n); // Okresanalizy jest tu ujemne                 
        }

        /// <summary>
        /// Cache of the parsed Infoblob. It is null until the first GetParam call and again after
        /// each Infoblob assignment.
        /// </summary>
        Dictionary<string, string> infoblob;
        /// <summary>
        /// Parses Infoblob on the first call only, then answers every key from the cache. def is
        /// handed to Get together with the key.
        /// </summary>
        public string GetParam(string key, string def = "")
        {
            if (infoblob == null)
                infoblob = Utils.StringList.ToDictionaryCM(Infoblob);
            return infoblob.Get(key, def);
        }

        /// <summary>
        /// Returns 1 when C_OPIS_TOWARU_DO is absent or empty, since GetParam's default here is the
        /// empty string. Otherwise it passes 1 to ToIntDef as the fallback for text that does not
        /// convert.
        /// </summary>
        public int OpisTowaruDo()
        {
            var v = GetParam("C_OPIS_TOWARU_DO", "");
            if (string.IsNullOrEmpty(v)) return 1;
            return v.ToIntDef(1);
        }

        /// <summary>
        /// Each IdCennika helper reads its own C_CENY_IMPORT key through GetParam, sharing the one
        /// cached dictionary, and converts the value with 0 passed as the ToIntDef default.
        /// </summary>
        public int IdCennikaDetal()
        {
            return GetParam("C_CENY_IMPORT_DETAL", "").ToIntDef(0);
        }

        public int IdCennikaA()
        {
            return GetParam("C_CENY_IMPORT_A", "").ToIntDef(0);
        }

        public int IdCennikaB()
        {
            return GetParam("C_CENY_IMPORT_B", "").ToIntDef(0);
        }
        public int IdCennikaC()
        {
            return GetParam("C_CENY_IMPORT_C", "").ToIntDef(0);
        }

        public int IdCennikaD()
        {
            return GetParam("C_CENY_IMPORT_D", "").ToIntDef(0);
        }

        public int IdCennikaZakup()
        {
            return GetParam("C_CENY_IMPORT_ZAKUP", "").ToIntDef(0);
        }

    }
}
