/*
 * Drives one Firebird database through the FbDb base with fixed login, dialect 1 and WIN1250
 * charset, adding stored-procedure calls for record locks, messages, events, task log entries and
 * task progress. After every connect the session registers itself through SP_INITCONNECTION, and
 * any failure there is swallowed. BAZA_NR is read from its generator on first use and cached for
 * the object's lifetime. Extra field definitions are loaded on request into Poladodatkowe and, in
 * the same pass, registered in DynamicFields under the table their location maps to.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Reflection;
using static ZalleVia.Consts.FieldValues;
using static ZalleVia.Consts;
using ZalleVia.DB;
using ZalleVia.Entities;

namespace ZalleVia;

public class MilaFenDb : FbDb
{
    
    /// <summary>
    /// Keyed by the field's Id. Dictionary.Add throws on a repeated key, so loading the same
    /// definitions twice into one instance fails.
    /// </summary>
    public Dictionary<int, Poledodatkowe> Poladodatkowe = new();

    /// <summary>
    /// -2 means "not read yet". Every other value, including 0 and -1, is treated as cached.
    /// </summary>
    private int _baza_nr = -2;

    /// <summary>
    /// Sets the login, dialect and charset here because AfterConnect and all queries depend on them
    /// being in place before connecting.
    /// </summary>
    public MilaFenDb() : base()
    {
        User = "planer";
        Pass = "<db-password>";
        this.DBDialect = 1;
        this.DBCharset = "WIN1250";
    }

    /// <summary>
    /// Base setup runs first so the connection is usable when InitConnection queries through it.
    /// The session is registered again on every reconnect.
    /// </summary>
    public override void AfterConnect()
    {
        base.AfterConnect();
        InitConnection();
    }

    /// <summary>
    /// Sends the entry assembly's version and name plus the machine name, with null replaced by an
    /// empty string and options 0. The result row is discarded.
    /// </summary>
    private void InitConnection()
    {
        // The empty catch means a missing or failing SP_INITCONNECTION never stops the connection
        // from being used.
        try
        {
            string wersjaprogramu = Assembly.GetEntryAssembly()?.GetName().Version.ToString();
            string hostname = Environment.MachineName;
            string opis = Assembly.GetEntryAssembly()?.GetName().Name;

            _ = GetFirstRow(SQL.SP_INITCONNECTION, out _, P("AWERSJA", wersjaprogramu ?? ""), P("ANAZWA", hostname ?? ""), P("AOPIS", opis ?? ""), P("AOPCJE", 0));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The first access reads the BAZA_NR generator and stores it in _baza_nr. Later accesses skip
    /// the database.
    /// </summary>
    public int BAZA_NR {
        get {
            if (_baza_nr == -2)
            {
                _baza_nr = this.GEN_ID("BAZA_NR");
            }

            return _baza_nr;
        }
    }

    /// <summary>
    /// True only when the generator value is 0.
    /// </summary>
    public bool BazaGlowna => BAZA_NR == 0;

    /// <summary>
    /// Query and procedure texts with named parameters that this class and its callers bind by
    /// name.
    /// </summary>
    private static class SQL
    {
        public static string SP_INITCONNECTION => "SELECT ORESULT, OMESSAGE FROM SP_INITCONNECTION(@AWERSJA, @ANAZWA, @AOPIS, @AOPCJE)";
        public static string SP_ZALOZBLOKADE => "EXECUTE PROCEDURE SP_ZALOZBLOKADE(@ATYPOBIEKTU, @AIDOBIEKTU, @AIDSESJI)";

        /// <summary>
        /// ID comes from the ZWLOG_ID generator advanced by 1, DATA is the server's timestamp and
        /// IDURUCHOMIENIA is always -1.
        /// </summary>
        public static string ZwlogInsert => @"
INSERT INTO ZWLOG (ID, IDZADANIA, DATA, INFO, PARAM1, TYPLOG, IDURUCHOMIENIA, INFOFUL) 
VALUES (GEN_ID(ZWLOG_ID, 1), @IDZADANIA, CURRENT_TIMESTAMP, @INFO, @PARAM1, @TYPLOG, -1, @INFOFUL)";
        public static string SP_ZWZADANIA_POSTEP => "EXECUTE PROCEDURE SP_ZWZADANIA_POSTEP(@AID, @APOSTEP, @AAUTONOMOUSTRANS, @AEVENT)";
        public static string EVENT => "EXECUTE PROCEDURE EVENT(@NAME)";
        public static string SP_DODAJWIADOMOSC => @"
EXECUTE PROCEDURE SP_DODAJWIADOMOSC (
@AIDOPERATORA, 
@AIDTYPU,
@AIDADRESATA,
@AIDGRUPY,
@APRIORYTET,
@ADATAAKTYWACJI,
@AIDOBIEKTU,
@ATEMAT,
@ATRESC,
@AIDTABELI,
@AIDRODZAJU
)
";
        public static string UsunBlokade => "DELETE FROM BLOKADY WHERE IDBLOKADY = @ID";
        /// <summary>
        /// GEN_ID with step 0 reads the BAZA_NR generator without changing it, so the row picked is
        /// the one for the current database number.
        /// </summary>
        public static string GetSysdbaPassword => "SELECT WARTSTRING FROM PARAMETRY WHERE NAME = 'C_KNF_SYSDBA_PASSWORD' AND IDREPKOPIE = GEN_ID(BAZA_NR, 0)";

        public static string Towar => @"
SELECT
  TW.ID,
  COALESCE((SELECT FIRST 1 IE.IDOUT FROM IMPEKSP IE WHERE IE.IDLICZ = TW.ID AND IE.IDTABELI = 42 AND IE.IDSYSTEMOUT = @IDSYSTEMOUT AND IE.WERSJAZRODLA = @WERSJAZRODLA ORDER BY IE.IDIMPEKSP), '') IDOUT,
  TW.SKROTNAZWY,
  TW.NAZWA,
  COALESCE(TW.NAZWAORYGINALNA, '') NAZWAORYGINALNA,
  TW.KOD,
  TW.KODTOWARU,
  TW.SWW,
  COALESCE(TW.WWW, '') WWW,
  COALESCE(TW.MODYFIKATOR, '') MODYFIKATOR,
  COALESCE(TW.IDRODZAJ, 0) IDRODZAJ,
  TW.CENA0,
  TW.CENA1,
  TW.CENA2,
  TW.CENA3,
  TW.CENA4,
  TW.IDWALUTY4,
  COALESCE(W.KOD, '') KOD4,
  COALESCE(W.KOD, '') KODWALUTY4,
  TW.CENAZAKUPU,
  TW.ILOSC,
  TW.ILOSCZAMAWIANA,
  TW.STANMIN,
  TW.DLUGOSC,
  TW.SZEROKOSC,
  TW.WYSOKOSC,
  TW.MASA,
  TW.HANDLOWY,
  TW.PRODUKCYJNY,
  TW.PROMOCYJNY,
  TW.SERWISOWY,
  COALESCE(S1.NAZWA, '') GRUPA,
  COALESCE(S2.NAZWA, '') PODGRUPA,
  COALESCE(S3.NAZWA, '') TYP,
  COALESCE(S4.NAZWA, '') JM,
  COALESCE(S5.NAZWA, '') VAT,
  S5.INFOINTEGER VATPROC
FROM TOWARY TW
LEFT JOIN SLOWNIK S1 ON S1.ID = TW.IDGRUPYTOWAROWEJ
LEFT JOIN SLOWNIK S2 ON S2.ID = TW.IDPODGRUPYTOWAROWEJ
LEFT JOIN SLOWNIK S3 ON S3.ID = TW.IDTYPUSERWIS
LEFT JOIN SLOWNIK S4 ON S4.ID = TW.IDJEDNOSTKI
LEFT JOIN SLOWNIK S5 ON S5.ID = TW.IDVAT
LEFT JOIN WALUTY W ON W.ID = TW.IDWALUTY4
WHERE TW.ID = @ID
";

        public static string Kontrahent => @"
SELECT 
  KH.ID,
  COALESCE((SELECT FIRST 1 IE.IDOUT FROM IMPEKSP IE WHERE IE.IDLICZ = KH.ID AND IE.IDTABELI = 25 AND IE.IDSYSTEMOUT = @IDSYSTEMOUT AND IE.WERSJAZRODLA = @WERSJAZRODLA ORDER BY IE.IDIMPEKSP), '') IDOUT,
  KH.SKROTNAZWY,
  KH.PELNANAZWA,
  KH.ADRES,
  KH.ADRESDOM,
  KH.ADRESMIESZKANIE,
  KH.KODPOCZTOWY,
  COALESCE(S2.NAZWA, '') MIASTO,
  COALESCE(S3.NAZWA, '') WOJEWODZTWO,
  COALESCE(S4.NAZWA, '') KRAJ,
  KH.ADRESKOR,
  KH.ADRESDOMKOR,
  KH.ADRESMIESZKANIEKOR,
  KH.KODPOCZTOWYKOR,
  COALESCE(S5.NAZWA, '') MIASTOKOR,
  COALESCE(S6.NAZWA, '') WOJEWODZTWOKOR,
  COALESCE(S7.NAZWA, '') KRAJKOR,
  KH.NIP,
  KH.PROSTYNIP,
  KH.REGON,
  COALESCE(S1.NAZWA, '') TYPKONTRAHENTA,
  KH.KIERUNEK,
  KH.TELEFON1,
  KH.FIRMA,
  KH.TELEFON2,
  KH.FAX,
  KH.TELEFONKOMORKOWY,
  KH.WWW,
  KH.EMAIL,
  KH.UWAGI,
  KH.IDCENTRALI,
  COALESCE(CEN.SKROTNAZWY, '') CENTRALA,
  COALESCE(OP.EXXLOGIN, '') EXXLOGIN,
  KH.GRUPACENOWA,
  KH.IDFORMYPLATNOSCI,
  KH.LIMITWARTOSC,
  KH.TERMINPLATNOSCI,
  KH.RABATPROC,
  COALESCE(S8.NAZWA, '') PODGRUPA
FROM KONTRAHENT KH
LEFT JOIN KONTRAHENT CEN ON CEN.ID = KH.IDCENTRALI
LEFT JOIN OPERATOR OP ON OP.ID = KH.IDMANAGERA
LEFT JOIN SLOWNIK S1 ON S1.ID = KH.IDTYPKONTRAHENTA
LEFT JOIN SLOWNIK S2 ON S2.ID = KH.IDMIASTO
LEFT JOIN SLOWNIK S3 ON S3.ID = KH.IDWOJEWODZTWO
LEFT JOIN SLOWNIK S4 ON S4.ID = KH.IDKRAJ
LEFT JOIN SLOWNIK S5 ON S5.ID = KH.IDMIASTOKOR
LEFT JOIN SLOWNIK S6 ON S6.ID = KH.IDWOJEWODZTWOKOR
LEFT JOIN SLOWNIK S7 ON S7.ID = KH.IDKRAJKOR
LEFT JOIN SLOWNIK S8 ON S8.ID = KH.IDPODGRUPY
WHERE KH.ID = @ID
";
    }

    /// <summary>
    /// Non-positive type or object ids are rejected with a message before any database call. The
    /// procedure reports a lock id above 0 on success; otherwise its other outputs describe who
    /// holds the lock and since when. The return value is simply aIdBlokady &gt; 0.
    /// </summary>
    public bool ZalozBlokade(int aTypObiektu, int aIdObiektu, int aIdSesji, out string aKomunikat, out int aIdBlokady)
    {
        aKomunikat = "";
        aIdBlokady = -1;
        if (aTypObiektu <= 0 || aIdObiektu <= 0)
        {
            aKomunikat = $"Nieprawidłowe parametry blokady TypObiektu={aTypObiektu}, IdObiektu={aIdObiektu}!";
            return false;
        }

        try
        {
            _ = this.ExecuteNonQuery(SQL.SP_ZALOZBLOKADE, out var res, P("ATYPOBIEKTU", aTypObiektu), P("AIDOBIEKTU", aIdObiektu), P("AIDSESJI", aIdSesji),
                PO("OIDBLOKADY"), PO("OIDSESJI"), PO("OOPERATOR"), PO("ODATACZASBLOKADY"), PO("OOPIS"));
            aIdBlokady = res.Get<int>("OIDBLOKADY", -1);
            int oidsesji = res.Get<int>("OIDSESJI", -1);
            string ooperator = res.Get<string>("OOPERATOR", "");
            DateTime odataczasblokady = (DateTime)res.Get<string, object>("ODATACZASBLOKADY");
            string oopis = res.Get<string>("OOPIS", "");

            // A non-positive lock id means the record is already locked. The message names the
            // holder when OOPERATOR is filled, shows the lock time as dd.MM.yyyy and HH:mm:ss, and
            // appends the database description when OOPIS is not empty.
            if (aIdBlokady <= 0)
            {
                if (String.IsNullOrEmpty(ooperator))
                {
                    aKomunikat = "Pozycja zablokowana do edycji przez innego operatora w dniu " + odataczasblokady.ToString("dd.MM.yyyy") + " o " + odataczasblokady.ToString("HH:mm:ss");
                }
                else
                {
                    aKomunikat = $"Pozycja zablokowana do edycji przez {ooperator} w dniu {odataczasblokady.ToString("dd.MM.yyyy")} o {odataczasblokady.ToString("HH:mm:ss")}";
                }

                if (!String.IsNullOrEmpty(oopis))
                {
                    aKomunikat += " (baza " + oopis + ")";
                }

            }
        }
        catch (Exception ex)
        {
            // The exception text goes into the message returned to the caller, and the same error
            // is logged with the lock arguments.
            aKomunikat = "Pozycja zablokowana do edycji przez innego operatora (" + ex.Message + ")!";
            L?.Error($"W czasie zakładania blokady ({aTypObiektu}, {aIdObiektu}, {aIdSesji}) wystąpił błąd: {ex.Message}");
        }
        return aIdBlokady > 0;
    }

    /// <summary>
    /// Non-positive ids are ignored, so the -1 left by a failed ZalozBlokade can be passed back
    /// without a check.
    /// </summary>
    public void UsunBlokade(int aIdBlokady)
    {
        if (aIdBlokady <= 0)
        {
            return;
        }

        this.ExecuteNonQuery(SQL.UsunBlokade, P("ID", aIdBlokady));
    }

    /// <summary>
    /// Runs inside the caller's transaction t. Unset group, object and table default to -1, while
    /// priority and kind default to 0.
    /// </summary>
    public void DodajWiadomosc(IDbTransaction t, int aIdTypu, int aIdOperatora, int aIdAdresata, string aTemat, string aTresc, DateTime aDataAktywacji, int aPriorytet = 0, int aIdGrupy = -1, int aIdObiektu = -1, int aIdTabeli = -1, int aIdRodzaju = 0)
    {
        this.ExecuteNonQuery(SQL.SP_DODAJWIADOMOSC, t,
            P("AIDOPERATORA", aIdOperatora),
            P("AIDTYPU", aIdTypu),
            P("AIDADRESATA", aIdAdresata),
            P("AIDGRUPY", aIdGrupy),
            P("APRIORYTET", aPriorytet),
            P("ADATAAKTYWACJI", aDataAktywacji),
            P("AIDOBIEKTU", aIdObiektu),
            P("ATEMAT", aTemat),
            P("ATRESC", aTresc),
            P("AIDTABELI", aIdTabeli),
            P("AIDRODZAJU", aIdRodzaju));
    }

    /// <summary>
    /// A null or empty name does nothing. Otherwise the EVENT procedure runs, optionally inside t.
    /// </summary>
    public void EVENT(string name, IDbTransaction t = null)
    {
        if (String.IsNullOrEmpty(name))
        {
            return;
        }

        this.ExecuteNonQuery(SQL.EVENT, t, P("NAME", name));
    }

    /// <summary>
    /// The connection is checked before the password query runs through it. Only User and Pass
    /// change here, and an empty or whitespace parameter value is replaced by a built-in default
    /// password.
    /// </summary>
    public void SwitchToSysdba()
    {
        this.CheckConnection();
        this.User = "sysdba";
        var pass = this.GetScalar<string>(SQL.GetSysdbaPassword, string.Empty);
        if (string.IsNullOrWhiteSpace(pass))
        {
            pass = "masterkey";
        }
        this.Pass = pass;
    }

    /// <summary>
    /// Defaults give log type 8, PARAM1 0 and an empty INFOFUL. The row is written in t when one is
    /// given.
    /// </summary>
    public void ZwlogInsert(int aIdZwzadania, string aInfo, IDbTransaction t = null, int aParam1 = 0, int aTyplog = 8, string aInfoful = "")
    {
        this.ExecuteNonQuery(SQL.ZwlogInsert, t,
            P("IDZADANIA", aIdZwzadania),
            P("INFO", aInfo),
            P("PARAM1", aParam1),
            P("TYPLOG", aTyplog),
            P("INFOFUL", aInfoful));
    }

    /// <summary>
    /// The flags are sent as 1 or 0 integers rather than booleans.
    /// </summary>
    public void UstawPostep(int aIdZwzadania, int aPostep, IDbTransaction t = null, bool aAutonomousTrans = false, bool aEvent = false)
    {
        this.ExecuteNonQuery(SQL.SP_ZWZADANIA_POSTEP, t,
            P("AID", aIdZwzadania),
            P("APOSTEP", aPostep),
            P("AAUTONOMOUSTRANS", aAutonomousTrans ? 1 : 0),
            P("AEVENT", aEvent ? 1 : 0));
    }

    /// <summary>
    /// The filter tuples go unchanged to GetDbEntities. Each loaded field is stored by Id and also
    /// added as a DynamicField under the table name that its Lokalizacja maps to through TableId
    /// and Tables.GetTableName.
    /// </summary>
    public void WczytajPolaDodatkowe(params (string, object)[] p)
    {
        foreach (var p1 in GetDbEntities<Poledodatkowe>(p))
        {
            this.Poladodatkowe.Add(p1.Id, p1);
            var tableName = Tables.GetTableName(POLADODATKOWE.LOKALIZACJA.TableId(p1.Lokalizacja));
            DynamicFields.AddField(tableName, (DynamicField)p1);
        }
    }
}
