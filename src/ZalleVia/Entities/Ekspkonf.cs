/*
 * Holds one EKSPKONF configuration row plus key lookups in its DODATKOWE text. Defaults for every
 * listed column are written into _data before ResetModifiedColumns runs. GetParam parses Dodatkowe
 * once with Utils.StringList.ToDictionaryNL and caches the result in the dodatkowe field.
 * GetParamAny walks several keys through GetParam, and AktualizujDodatkowe replaces the text and
 * rebuilds the cache together.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZalleVia.Entities
{
    [Table("EKSPKONF")]
    public class Ekspkonf : DbEntity
    {
        /// <summary>
        /// Stays null until GetParam or AktualizujDodatkowe first builds it; after that GetParam
        /// reuses it and does not parse again on its own.
        /// </summary>
        private Dictionary<string, string> dodatkowe = null;

        public Ekspkonf()
        {
            InitAutoDefaultValues();
            ResetModifiedColumns();
        }

        void InitAutoDefaultValues()
        {
            // Each column gets an explicit starting value here, with the string columns starting
            // as empty rather than null.
            _data["NAZWA"] = string.Empty;
            _data["IDTABELI"] = -3;
            _data["RODZAJ"] = 0;
            _data["OPIS"] = string.Empty;
            _data["OPCJE"] = 1;
            _data["LOGLEVEL"] = 0;
            _data["KATALOGLOG"] = string.Empty;
            _data["KATALOG"] = string.Empty;
            _data["ARC"] = 0;
            _data["USUNIETY"] = 0;
            _data["IDUPRAWNIENIA"] = -1;
            _data["IDOPERATORADOD"] = 0;
            // DATADOD and DATAMOD each call DateTime.Now separately, so the two can differ by the
            // time between the calls.
            _data["DATADOD"] = DateTime.Now;
            _data["IDOPERATORAMOD"] = 0;
            _data["DATAMOD"] = DateTime.Now;
            _data["EVENT1"] = string.Empty;
            _data["EVENT2"] = string.Empty;
            _data["IDSYSTEMOUT"] = -1;
            _data["IDTABELIOUT"] = -1;
            _data["WERSJAZRODLA"] = 0;
            _data["APPNAME"] = string.Empty;
            _data["APPPARAMS"] = string.Empty;
            _data["SERWER"] = string.Empty;
            _data["SCIEZKA"] = string.Empty;
            _data["LOGIN"] = string.Empty;
            _data["HASLO"] = string.Empty;
            _data["WAZNOSC"] = 0;
        }

        public override string GeneratorName => "EKSPKONF_ID";

        [Column("NAZWA")]
        [MaxLength(100)]
        public string Nazwa
        {
            get { return GetValue<string>("Nazwa"); }
            set { SetValue("Nazwa", value); }
        }

        [Column("IDTABELI")]
        public int Idtabeli
        {
            get { return GetValue<int>("Idtabeli"); }
            set { SetValue("Idtabeli", value); }
        }

        [Column("RODZAJ")]
        public int Rodzaj
        {
            get { return GetValue<int>("Rodzaj"); }
            set { SetValue("Rodzaj", value); }
        }

        [Column("OPIS")]
        [MaxLength(250)]
        public string Opis
        {
            get { return GetValue<string>("Opis"); }
            set { SetValue("Opis", value); }
        }

        [Column("OPCJE")]
        public int Opcje
        {
            get { return GetValue<int>("Opcje"); }
            set { SetValue("Opcje", value); }
        }

        [Column("LOGLEVEL")]
        public int Loglevel
        {
            get { return GetValue<int>("Loglevel"); }
            set { SetValue("Loglevel", value); }
        }

        [Column("KATALOGLOG")]
        [MaxLength(250)]
        public string Kataloglog
        {
            get { return GetValue<string>("Kataloglog"); }
            set { SetValue("Kataloglog", value); }
        }

        [Column("KATALOG")]
        [MaxLength(250)]
        public string Katalog
        {
            get { return GetValue<string>("Katalog"); }
            set { SetValue("Katalog", value); }
        }

        [Column("ARC")]
        public int Arc
        {
            get { return GetValue<int>("Arc"); }
            set { SetValue("Arc", value); }
        }

        [Column("USUNIETY")]
        public int Usuniety
        {
            get { return GetValue<int>("Usuniety"); }
            set { SetValue("Usuniety", value); }
        }

        [Column("IDUPRAWNIENIA")]
        public int Iduprawnienia
        {
            get { return GetValue<int>("Iduprawnienia"); }
            set { SetValue("Iduprawnienia", value); }
        }

        [Column("IDOPERATORADOD")]
        public int Idoperatoradod
        {
            get { return GetValue<int>("Idoperatoradod"); }
            set { SetValue("Idoperatoradod", value); }
        }

        [Column("DATADOD")]
        public DateTime Datadod
        {
            get { return GetValue<DateTime>("Datadod"); }
            set { SetValue("Datadod", value); }
        }

        [Column("IDOPERATORAMOD")]
        public int Idoperatoramod
        {
            get { return GetValue<int>("Idoperatoramod"); }
            set { SetValue("Idoperatoramod", value); }
        }

        [Column("DATAMOD")]
        public DateTime Datamod
        {
            get { return GetValue<DateTime>("Datamod"); }
            set { SetValue("Datamod", value); }
        }

        [Column("EVENT1")]
        [MaxLength(127)]
        public string Event1
        {
            get { return GetValue<string>("Event1"); }
            set { SetValue("Event1", value); }
        }

        [Column("EVENT2")]
        [MaxLength(127)]
        public string Event2
        {
            get { return GetValue<string>("Event2"); }
            set { SetValue("Event2", value); }
        }

        [Column("IDSYSTEMOUT")]
        public int Idsystemout
        {
            get { return GetValue<int>("Idsystemout"); }
            set { SetValue("Idsystemout", value); }
        }

        [Column("IDTABELIOUT")]
        public int Idtabeliout
        {
            get { return GetValue<int>("Idtabeliout"); }
            set { SetValue("Idtabeliout", value); }
        }

        [Column("WERSJAZRODLA")]
        public int Wersjazrodla
        {
            get { return GetValue<int>("Wersjazrodla"); }
            set { SetValue("Wersjazrodla", value); }
        }

        [Column("APPNAME")]
        [MaxLength(255)]
        public string Appname
        {
            get { return GetValue<string>("Appname"); }
            set { SetValue("Appname", value); }
        }

        [Column("APPPARAMS")]
        [MaxLength(255)]
        public string Appparams
        {
            get { return GetValue<string>("Appparams"); }
            set { SetValue("Appparams", value); }
        }

        [Column("SERWER")]
        [MaxLength(255)]
        public string Serwer
        {
            get { return GetValue<string>("Serwer"); }
            set { SetValue("Serwer", value); }
        }

        [Column("SCIEZKA")]
        [MaxLength(255)]
        public string Sciezka
        {
            get { return GetValue<string>("Sciezka"); }
            set { SetValue("Sciezka", value); }
        }

        [Column("LOGIN")]
        [MaxLength(255)]
        public string Login
        {
            get { return GetValue<string>("Login"); }
            set { SetValue("Login", value); }
        }

        [Column("HASLO")]
        [MaxLength(255)]
        public string Haslo
        {
            get { return GetValue<string>("Haslo"); }
            set { SetValue("Haslo", value); }
        }

        /// <summary>
        /// GetParam parses this raw text. Assigning it through this setter leaves an already built
        /// dodatkowe dictionary unchanged, while AktualizujDodatkowe rebuilds the dictionary.
        /// </summary>
        [Column("DODATKOWE")]
        public string Dodatkowe
        {
            get { return GetValue<string>("Dodatkowe"); }
            set { SetValue("Dodatkowe", value); }
        }

        /// <summary>
        /// Read and written as double, unlike the integer columns, so the property keeps fractional
        /// values.
        /// </summary>
        [Column("WAZNOSC")]
        public double Waznosc
        {
            get { return GetValue<double>("Waznosc"); }
            set { SetValue("Waznosc", value); }
        }

        public override int TableId => 81;

        /// <summary>
        /// Returns all rows, or only the row with that ID when an ID parameter is passed; WHERE 0=0
        /// lets the optional clause begin with AND.
        /// </summary>
        public override string SelectSQL(params (string, object)[] p) => $@"
SELECT 
* 
FROM EKSPKONF 
WHERE 0=0
" + (p.HasParam("ID") ? "AND ID = @ID" : "") + @"
";
        /// <summary>
        /// On the first call this builds the dodatkowe cache from the current Dodatkowe text, then
        /// looks up key and hands defaultValue to the dictionary's Get extension for the fallback.
        /// Later changes to Dodatkowe are seen here only if they go through AktualizujDodatkowe.
        /// </summary>
        public string GetParam(string key, string defaultValue = "")
        {
            if (dodatkowe == null)
            {
                dodatkowe = Utils.StringList.ToDictionaryNL(Dodatkowe);
            }

            return dodatkowe.Get(key, defaultValue);
        }

        /// <summary>
        /// Tries the keys in order and returns the first value that is neither null nor empty,
        /// otherwise def. Each GetParam call uses its empty-string default, so a blank entry is
        /// passed over. Example: keys "A", "B" with A blank and B "x" return "x"; an empty keys
        /// array returns def.
        /// </summary>
        public string GetParamAny(string def, params string[] keys)
        {
            foreach (var key in keys)
            {
                var val = GetParam(key);

                if (!string.IsNullOrEmpty(val))
                {
                    return val;
                }
            }

            return def;
        }

        /// <summary>
        /// Sets the text and rebuilds the cache in one step, so GetParam agrees with the new value.
        /// Parsing happens right away, even if no parameter is read afterwards.
        /// </summary>
        public void AktualizujDodatkowe(string NoweDodatkowe)
        {
            Dodatkowe = NoweDodatkowe;
            dodatkowe = Utils.StringList.ToDictionaryNL(Dodatkowe);
        }
    }
}
