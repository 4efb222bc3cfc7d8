/*
 * Runs the IxnoDor program against a MilaFen database and an ODBC source named OPTIMA, whose
 * tables are in the CDN schema. Each test copies configuration 2 with extra parameters appended.
 * It then creates an export order with (table id, record id) pairs and optional per-order
 * overrides, and runs the program with the new configuration id. Results are read back from Optima
 * rows, MilaFen link columns, per-item statuses and the header. Each status text starts with a
 * numeric code: the tests expect 2 next to exported items and 3 next to rejections.
 */
using System.Text;
using ZalleVia;
using ZalleVia.DB;
using static MilaFen.Tests.EksportXLTests;

namespace MilaFen.Tests;

/// <summary>
/// IxnoDor: eksport zleceń z MilaFen (EKSPHEAD/EKSPDETAIL) do Comarch Optima - stand-iny stubs/optima (baza PostgreSQL
/// przez ODBC i OptimaAPI.dll). Każdy test ma własną konfigurację eksportu (kopię EKSPKONF 2) i własne zlecenia.
/// </summary>
public class EksportOptimaTests
{
    /// <summary>
    /// Same wrapper as for EWEnova: fixed host and path arguments come first, then the caller's
    /// arguments.
    /// </summary>
    static (int ExitCode, string Output) IxnoDor(params string[] args) =>
        Program.Uruchom("src/IxnoDor", "IxnoDor", ["-dbhost=127.0.0.1", "-dbpath=milafen", .. args]);

    static OdbcDB Optima()
    {
        // Fails the test immediately if the OPTIMA connection cannot be opened.
        var o = new OdbcDB { Name = "OPTIMA" };
        Assert.True(o.Connect());
        return o;
    }

    /// <summary>Kopia konfiguracji eksportu do Optimy (EKSPKONF 2) z dopisanymi parametrami</summary>
    static int Konfiguracja(MilaFenDb db, string dodatkowe = "")
    {
        var id = db.GEN_ID("EKSPKONF_ID", 1);
        // INSERT…SELECT copies row 2. A non-empty addition is joined with CRLF, so
        // "TYP_DOKUMENTU=FS" becomes a new line after the copied DODATKOWE; an empty addition
        // appends nothing.
        db.ExecuteNonQuery(@"INSERT INTO EKSPKONF (ID, NAZWA, OPCJE, IDSYSTEMOUT, WERSJAZRODLA, SERWER, SCIEZKA, LOGIN, HASLO, WAZNOSC, DODATKOWE)
            SELECT @ID, NAZWA, OPCJE, IDSYSTEMOUT, WERSJAZRODLA, SERWER, SCIEZKA, LOGIN, HASLO, WAZNOSC, DODATKOWE || @D FROM EKSPKONF WHERE ID = 2",
            db.P("ID", id), db.P("D", dodatkowe.Length > 0 ? "\r\n" + dodatkowe : ""));
        return id;
    }

    /// <summary>Eksport zlecenia (w nowej kopii konfiguracji), jak zadanie wsadowe CRM</summary>
    static (int ExitCode, string Output, int Eksphead) Eksport(MilaFenDb db, string dodatkowe, params (int, int)[] pozycje)
    {
        // Makes a fresh configuration per call. The order must exist before the program runs, and
        // its header id is returned so its statuses can be read afterwards.
        var konf = Konfiguracja(db);
        var h = Zlecenie(db, konf, dodatkowe, DateTime.Now, pozycje);
        var (kod, wynik) = IxnoDor($"-ekspkonf_id={konf}");
        return (kod, wynik, h);
    }

    /// <summary>
    /// Header status and info as one string, or "" when the header is missing.
    /// </summary>
    static string Eksphead(MilaFenDb db, int h) => db.GetScalar("SELECT STATUS || ' ' || STATUSINFO FROM EKSPHEAD WHERE ID = @H", "", db.P("H", h));

    /// <summary>
    /// The first copy enables subscription login with two modules on and one off. The newest
    /// session row must show subscription 1, only the enabled modules, and an end time. The second
    /// copy adds only HA=0, and login is refused because no module is selected.
    /// </summary>
    [Fact]
    public void Logowanie_SubskrypcjaZModulamiIBrakModulow()
    {
        var db = Baza.MilaFen();
        var (kod, wynik) = IxnoDor($"-ekspkonf_id={Konfiguracja(db, "LOGOWANIE_SUBSKRYPCJA=1\r\nSUB_PODSTAWOWY=1\r\nSUB_LOGISTYKA_PRO=1\r\nSUB_HR_PRO=0")}", "-test");
        Assert.Equal(0, kod);
        Assert.Contains("Test połączenia z Optima (baza OPTIMA, operator ADMIN): OK", wynik);
        var o = Optima();
        Assert.True(o.GetFirstRow("SELECT Ses_Subskrypcja, Ses_Moduly, Ses_Koniec FROM CDN.Sesje ORDER BY Ses_SesID DESC", out var s));
        Assert.Equal((1, "PODSTAWOWY,LOGISTYKA_PRO"), (s.Get<int>("Ses_Subskrypcja"), s.Get<string>("Ses_Moduly")));
        // IsType<DateTime> fails on DBNull, so this assertion proves the session was closed.
        Assert.IsType<DateTime>(s["Ses_Koniec"]);

        (kod, wynik) = IxnoDor($"-ekspkonf_id={Konfiguracja(db, "HA=0")}", "-test");
        Assert.Equal(1, kod);
        Assert.Contains("Nie udało zalogować się do bazy 'OPTIMA': Nie wybrano modułów do pracy", wynik);
    }

    [Fact]
    public void Eksport_KontrahentTowarIZamowienieRO()
    {
        var db = Baza.MilaFen();
        var sufiks = db.GEN_ID("KONTRAHENT_ID");
        var k = Kontrahent(db, $"OPT-{sufiks}");
        var t = Towar(db, $"OPT-A{sufiks}");
        var t2 = Towar(db, $"OPT-B{sufiks}");
        var z = Zamowienie(db, k, t, t2);

        var (kod, wynik, h) = Eksport(db, "", (25, k), (42, t), (52, z));
        Assert.Equal(0, kod);
        // In Optima the document number carries a "Z:" prefix before the MilaFen number.
        Assert.Contains($"dodano dokument RO 'Z:ZO/{z}/T'", wynik);

        var o = Optima();
        var idk = o.GetScalar(@"SELECT Knt_KntId FROM CDN.Kontrahenci WHERE Knt_Kod = ? AND Knt_NipKraj = 'DE' AND Knt_Nip = '123456789'
            AND Knt_Miasto = 'Kraków' AND Knt_FPlId = 3 AND Knt_Opiekun = 'ADMIN' AND Knt_Finalny = 0", -1, o.P("K", $"OPT-{sufiks}"));
        var idt = o.GetScalar("SELECT Twr_TwrId FROM CDN.Towary WHERE Twr_Kod = ? AND Twr_Stawka = 23 AND Twr_Flaga = 2 AND Twr_KatId = 1 AND Twr_Typ = 1", -1, o.P("K", $"OPT-A{sufiks}"));
        var idt2 = o.GetScalar("SELECT Twr_TwrId FROM CDN.Towary WHERE Twr_Kod = ?", -1, o.P("K", $"OPT-B{sufiks}")); // dodany z zamówienia
        Assert.True(idk > 0 && idt > 0 && idt2 > 0);
        // Pozycje counts positions priced at 45, and the inner join with TraPlat requires a
        // payment row.
        Assert.True(o.GetFirstRow(@"SELECT TrN_TrNID, TrN_Rodzaj, TrN_OdbID, TrN_RazemNetto, TrN_RazemBrutto, TrP_Kwota, TrP_FPlId,
            (SELECT COUNT(*) FROM CDN.TraElem WHERE TrE_TrNId = TrN_TrNID AND TrE_Cena = 45) Pozycje
            FROM CDN.TraNag JOIN CDN.TraPlat ON TrP_TrNId = TrN_TrNID WHERE TrN_NumerPelny = ? AND TrN_PodID = ?", out var dok, o.P("N", $"Z:ZO/{z}/T"), o.P("K", idk)));
        // 135 × 1.23 = 166.05, so brutto reflects the 23% rate checked on the item. The payment
        // amount equals brutto, and two positions are priced at 45.
        Assert.Equal((308000, idk, 135m, 166.05m, 166.05m, 3, 2), (dok.Get<int>("TrN_Rodzaj"), dok.Get<int>("TrN_OdbID"), dok.Get<decimal>("TrN_RazemNetto"),
            dok.Get<decimal>("TrN_RazemBrutto"), dok.Get<decimal>("TrP_Kwota"), dok.Get<int>("TrP_FPlId"), dok.Get<int>("Pozycje")));

        Assert.Equal($"{idk} OPT-{sufiks}", db.GetScalar("SELECT IDOUT || ' ' || NUMERDOK FROM IMPEKSP WHERE IDTABELI = 25 AND IDLICZ = @K AND IDSYSTEMOUT = 2", "", db.P("K", k)));
        Assert.Equal($"{idt2}", db.GetScalar("SELECT IDOUT FROM IMPEKSP WHERE IDTABELI = 42 AND IDLICZ = @T AND IDSYSTEMOUT = 2", "", db.P("T", t2)));
        // After export, the order stores the Optima id, the prefixed number and STAN 1.
        Assert.Equal($"{dok.Get<int>("TrN_TrNID")} Z:ZO/{z}/T 1", db.GetScalar("SELECT EXXID || ' ' || NUMEREXX || ' ' || STAN FROM ZAMHEAD WHERE ID = @Z", "", db.P("Z", z)));
        // The order's status has code 2 and empty text; t2, exported only through the order, has
        // no status of its own.
        Assert.Equal([$"2 wyeksportowano 'OPT-{sufiks}', id w Optima: {idk}", $"2 wyeksportowano 'OPT-A{sufiks}', id w Optima: {idt}", "2 "], Statusy(db, h));
        Assert.Equal("2 Wyeksportowano 3/3", Eksphead(db, h));
    }

    /// <summary>
    /// First exports the order as FS. Then the order's link is cleared in MilaFen, and a second
    /// export must not create a duplicate.
    /// </summary>
    [Fact]
    public void Zamowienie_JakoFakturaFS_PonownieOdrzuconeJakoIstniejace()
    {
        var db = Baza.MilaFen();
        var sufiks = db.GEN_ID("KONTRAHENT_ID");
        var z = Zamowienie(db, Kontrahent(db, $"FS-{sufiks}"), Towar(db, $"FS-{sufiks}"));

        var (kod, wynik, h) = Eksport(db, "TYP_DOKUMENTU=FS", (52, z));
        Assert.Equal(0, kod);
        Assert.Contains($"dodano dokument FS 'Z:ZO/{z}/T'", wynik);
        var o = Optima();
        // FS documents are looked up by kind 302000 here, while the RO in the previous test had
        // 308000.
        var idfs = o.GetScalar("SELECT TrN_TrNID FROM CDN.TraNag WHERE TrN_Rodzaj = 302000 AND TrN_NumerPelny = ?", -1, o.P("N", $"Z:ZO/{z}/T"));
        Assert.Equal($"{idfs} Z:ZO/{z}/T", db.GetScalar("SELECT EXXID || ' ' || NUMEREXX FROM ZAMHEAD WHERE ID = @Z", "", db.P("Z", z)));

        // powiązanie zamówienia utracone w MilaFen: dokument o tym numerze jest już w Optimie
        db.ExecuteNonQuery("UPDATE ZAMHEAD SET EXXID = -1, NUMEREXX = '', STAN = 0 WHERE ID = @Z", db.P("Z", z));
        (_, _, h) = Eksport(db, "TYP_DOKUMENTU=FS", (52, z));
        // The rerun ends with code 10 and no text, the detail row gets the existing number, and
        // the count below shows Optima still holds one document.
        Assert.Equal(["10 "], Statusy(db, h));
        Assert.Equal($"Z:ZO/{z}/T", db.GetScalar("SELECT NUMERDOK FROM EKSPDETAIL WHERE IDEKSPHEAD = @H", "", db.P("H", h)));
        Assert.Equal(1, o.GetScalar("SELECT COUNT(*) FROM CDN.TraNag WHERE TrN_NumerPelny = ?", 0, o.P("N", $"Z:ZO/{z}/T")));
    }

    /// <summary>
    /// Invoice 2001 in table 4 is not created by the test. "FS 1/2026" becomes "FS 1_2026.pdf": the
    /// slash turns into an underscore and the space is kept.
    /// </summary>
    [Fact]
    public void PobierzFakture_ZapisujeWydrukPdfDoKataloguEksportu()
    {
        var db = Baza.MilaFen();
        var plik = "/tmp/milafen-eksport/FS 1_2026.pdf";
        File.Delete(plik);

        var (kod, _, h) = Eksport(db, "", (4, 2001));
        Assert.Equal(0, kod);
        Assert.Equal([$"2 fakturę FS 1/2026 zapisano do pliku {plik}"], Statusy(db, h));
        var pdf = Encoding.Latin1.GetString(File.ReadAllBytes(plik));
        Assert.StartsWith("%PDF-1.4", pdf);
        Assert.Contains("(Faktura sprzeda\u008Fy FS 1/2026) Tj", pdf);
        Assert.Contains("(Nabywca: KLIENT-OPT Klient z Optimy) Tj", pdf);
        // 998.00 × 23% = 229.54, and 998.00 + 229.54 = 1227.54.
        Assert.Contains("Razem netto: 998.00   VAT: 229.54   Brutto: 1227.54", pdf);
    }

    /// <summary>
    /// Five pairs, each meeting a different rejection: an existing customer with updates off, an
    /// unknown VAT rate, an already linked item, an order whose customer may not be added, and an
    /// invoice with a conflicting link.
    /// </summary>
    [Fact]
    public void Odrzucenia_IstniejaceWOptimieStawkaVATBrakKontrahentaIRoznaFaktura()
    {
        var db = Baza.MilaFen();
        var sufiks = db.GEN_ID("KONTRAHENT_ID");
        var istniejacy = Kontrahent(db, "KLIENT-OPT");
        var vat = db.GEN_ID("SLOWNIK_ID", 1);
        // INFOINTEGER 7 makes a 7% rate that Optima lacks, so the item must not be created there.
        db.ExecuteNonQuery("INSERT INTO SLOWNIK (ID, NAZWA, INFOINTEGER) VALUES (@ID, '7%', 7)", db.P("ID", vat));
        var t = Towar(db, $"VAT7-{sufiks}");
        db.ExecuteNonQuery("UPDATE TOWARY SET IDVAT = @V WHERE ID = @T", db.P("V", vat), db.P("T", t));
        var z = Zamowienie(db, Kontrahent(db, $"BRAK-{sufiks}"), Towar(db, $"TOWAR-{sufiks}"));
        var f = db.GEN_ID("FAKHEAD_ID", 1);
        db.ExecuteNonQuery("INSERT INTO FAKHEAD (ID, NUMER_STR, IDTYPU) VALUES (@F, 'FS 1/2026', 2)", db.P("F", f));
        // Registers an external link for invoice f through the procedure before the export; the
        // export then reports that the ids differ.
        db.ExecuteNonQuery("EXECUTE PROCEDURE SP_IMPEKSDODAJPOZYCJE(2, 1, 4, 4, '999', 'FS 9/2026', @F, 0)", db.P("F", f));

        // ZAMHEAD_DODAJ_KONTRAHENTA=0 stops the order's customer BRAK-… from being added, so the
        // order is rejected. DRUKARKA-L1 has no suffix and is reported as already linked to record
        // 501.
        var (kod, _, h) = Eksport(db, "ZAMHEAD_DODAJ_KONTRAHENTA=0", (25, istniejacy), (42, t), (42, Towar(db, "DRUKARKA-L1")), (52, z), (4, f));
        Assert.Equal(1, kod);
        Assert.Equal(["3 kontrahent 'KLIENT-OPT' istnieje już w Optima (KLIENT-OPT, 501), a aktualizacja danych jest wyłączona",
            $"3 nieprawidłowa stawka VAT '7%' dla towaru 'VAT7-{sufiks}', załóż stawkę w Optima i ponów eksport!",
            "3 towar jest już powiązany z rekordem w Optima (DRUKARKA-L1, 501)",
            $"3 kontrahent o akronimie 'BRAK-{sufiks}' nie istnieje (dodaj kontrahenta, aby wyeksportować zamówienie)!",
            "3 id faktury w MilaFen różni się od id faktury w systemie zewnętrznym!"], Statusy(db, h));
        // Exit code 1, header code 4, and 0 of 5 exported.
        Assert.Equal("4 Wyeksportowano 0/5", Eksphead(db, h));
        var o = Optima();
        Assert.Equal(0, o.GetScalar("SELECT COUNT(*) FROM CDN.Towary WHERE Twr_Kod = ?", -1, o.P("K", $"VAT7-{sufiks}")));
    }

    [Fact]
    public void Aktualizacja_KontrahentTylkoProwadzacyZCentralaITowar()
    {
        var db = Baza.MilaFen();
        var sufiks = db.GEN_ID("KONTRAHENT_ID");
        var centrala = Kontrahent(db, $"CENTRALA-{sufiks}");
        var filia = Kontrahent(db, $"FILIA-{sufiks}");
        // IDCENTRALI ties the branch to the head office. Only the branch is listed, yet the head
        // office must appear in Optima and be set as Knt_CentralaId.
        db.ExecuteNonQuery("UPDATE KONTRAHENT SET IDCENTRALI = @C WHERE ID = @F", db.P("C", centrala), db.P("F", filia));
        var o = Optima();
        // These rows exist only in Optima, so the MilaFen records created below with the same code
        // find them on export.
        o.ExecuteNonQuery("INSERT INTO CDN.Kontrahenci (Knt_Kod, Knt_Nazwa1, Knt_Opiekun) VALUES (?, 'Nazwa w Optimie', 'JKOW')", o.P("K", $"STARY-{sufiks}"));
        o.ExecuteNonQuery("INSERT INTO CDN.Towary (Twr_Kod, Twr_Nazwa, Twr_Typ, Twr_JM, Twr_Opis) VALUES (?, 'Nazwa w Optimie', 1, 'szt.', 'opis')", o.P("K", $"STARY-{sufiks}"));
        var stary = Kontrahent(db, $"STARY-{sufiks}");
        var towar = Towar(db, $"STARY-{sufiks}");
        db.ExecuteNonQuery("UPDATE TOWARY SET IDRODZAJ = 3 WHERE ID = @T", db.P("T", towar));

        var (kod, _, h) = Eksport(db, "DODAJ_DOSTAWCE=1\r\nKONTRAHENT_AKTUALIZUJ_DANE=1\r\nAKTUALIZUJ_TYLKO_PROWADZACEGO=1\r\n" +
            "TOWARY_AKTUALIZUJ_DANE=1\r\nTOWAR_OPIS=1\r\nTOWAR_TYP=0", (25, filia), (25, stary), (42, towar));
        Assert.Equal(0, kod);
        var idc = o.GetScalar("SELECT Knt_KntId FROM CDN.Kontrahenci WHERE Knt_Kod = ?", -1, o.P("K", $"CENTRALA-{sufiks}"));
        Assert.Equal(idc, o.GetScalar("SELECT Knt_CentralaId FROM CDN.Kontrahenci WHERE Knt_Kod = ?", -1, o.P("K", $"FILIA-{sufiks}")));
        Assert.Equal($"{idc} CENTRALA-{sufiks}", db.GetScalar("SELECT IDOUT || ' ' || NUMERDOK FROM IMPEKSP WHERE IDTABELI = 25 AND IDLICZ = @K AND IDSYSTEMOUT = 2", "", db.P("K", centrala)));
        Assert.True(o.GetFirstRow("SELECT Knt_KntId, Knt_Nazwa1, Knt_Opiekun FROM CDN.Kontrahenci WHERE Knt_Kod = ?", out var k, o.P("K", $"STARY-{sufiks}")));
        // With AKTUALIZUJ_TYLKO_PROWADZACEGO=1 the name stays as it was in Optima, while
        // Knt_Opiekun changes from JKOW to ADMIN.
        Assert.Equal(("Nazwa w Optimie", "ADMIN"), (k.Get<string>("Knt_Nazwa1"), k.Get<string>("Knt_Opiekun")));
        Assert.True(o.GetFirstRow("SELECT Twr_TwrId, Twr_Nazwa, Twr_Typ, Twr_Opis FROM CDN.Towary WHERE Twr_Kod = ?", out var t, o.P("K", $"STARY-{sufiks}")));
        // The item's data is overwritten: the name comes from MilaFen, the type becomes 0 and the
        // description is empty.
        Assert.Equal(($"Towar STARY-{sufiks}", 0, ""), (t.Get<string>("Twr_Nazwa"), t.Get<int>("Twr_Typ"), t.Get<string>("Twr_Opis")));
        // Skips the first status (the branch) and drops the two-character code prefix such as "2
        // ", which assumes a one-digit code.
        Assert.Equal([$"zaktualizowano 'STARY-{sufiks}', id w Optima: {k.Get<int>("Knt_KntId")}", $"zaktualizowano 'STARY-{sufiks}', id w Optima: {t.Get<int>("Twr_TwrId")}"],
            Statusy(db, h)[1..].Select(i => i[2..]));
    }

    /// <summary>
    /// The order is switched to currency 2 at rate 4.3 with payment form 8. It is exported with
    /// prepayment, PLN payment, no prices and no recipient.
    /// </summary>
    [Fact]
    public void Zamowienie_WalutoweZPrzedplataBezCenIOdbiorcy()
    {
        var db = Baza.MilaFen();
        var sufiks = db.GEN_ID("KONTRAHENT_ID");
        var z = Zamowienie(db, Kontrahent(db, $"EUR-{sufiks}"), Towar(db, "DRUKARKA-L1"));
        db.ExecuteNonQuery("UPDATE ZAMHEAD SET IDWALUTY = 2, KURSL = 4.3, IDFORMYPLATNOSCI = 8 WHERE ID = @Z", db.P("Z", z));

        var (kod, _, h) = Eksport(db, "PLAT_PRZEDPLATA=przedpłata\r\nPLAT_WAL_OD_PLN=1\r\nNIE_EKSPORTUJ_CEN=1\r\nNIE_EKSPORTUJ_ODBIORCY=1\r\n" +
            "POZYCJA_NAZWA_ZAMOWIENIE=1\r\nPOZYCJA_OPIS_ZAMOWIENIE=2", (52, z));
        Assert.Equal(0, kod);
        var o = Optima();
        // Joins header, payment and position; with one item on the order this yields one row.
        Assert.True(o.GetFirstRow(@"SELECT TrN_Waluta, TrN_OdbID, TrN_RazemBrutto, TrP_FPlId, TrP_Kwota, TrP_Waluta, TrE_Cena0, TrE_Cena, TrE_Flaga, TrE_TwrNazwa, TrE_TwrOpis
            FROM CDN.TraNag JOIN CDN.TraPlat ON TrP_TrNId = TrN_TrNID JOIN CDN.TraElem ON TrE_TrNId = TrN_TrNID WHERE TrN_NumerPelny = ?", out var d, o.P("N", $"Z:ZO/{z}/T")));
        // cena domyślna towaru (cena nr 2: 499.00) z rabatem 10%, bez VAT (nie podlega), płatność przedpłatą w PLN po kursie 4.3
        Assert.Equal(("EUR", DBNull.Value, 449.10m, 5, 1931.13m, "PLN"), (d.Get<string>("TrN_Waluta"), d["TrN_OdbID"], d.Get<decimal>("TrN_RazemBrutto"),
            d.Get<int>("TrP_FPlId"), d.Get<decimal>("TrP_Kwota"), d.Get<string>("TrP_Waluta")));
        // The position keeps base price 499 and price 449.10. Its name "pozycja 1" and empty
        // description follow the POZYCJA_* switches.
        Assert.Equal((499m, 449.10m, 4, "pozycja 1", ""), (d.Get<decimal>("TrE_Cena0"), d.Get<decimal>("TrE_Cena"), d.Get<int>("TrE_Flaga"),
            d.Get<string>("TrE_TwrNazwa"), d.Get<string>("TrE_TwrOpis")));
        Assert.Equal("2 Wyeksportowano 1/1", Eksphead(db, h));
    }
}
