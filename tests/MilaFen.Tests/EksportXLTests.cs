/*
 * Runs the EWXL console program against a MilaFen database and checks its exit code, its console
 * output, the rows it creates in ERP XL (read back over ODBC) and the statuses it writes back into
 * MilaFen. The static helpers seed MilaFen: Konfiguracja clones a template export configuration,
 * Kontrahent, Towar and Zamowienie insert source records, and Zlecenie queues them as one export
 * order with a detail row per (table, record) pair. Each test runs the program with its own
 * configuration id. After the run, the test reads ERP XL tables, the IMPEKSP link table and the
 * per-detail statuses returned by Statusy.
 */
using System.Text;
using ZalleVia;
using ZalleVia.DB;

namespace MilaFen.Tests;

/// <summary>
/// EWXL: eksport zleceń z MilaFen (EKSPHEAD/EKSPDETAIL) do ERP XL - stand-iny stubs/erpxl (PostgreSQL przez ODBC) i stubs/cdn_api.
/// Każdy test ma własną konfigurację eksportu (kopię EKSPKONF 9) i własne zlecenia.
/// </summary>
public class EksportXLTests
{
    /// <summary>
    /// Prepends the database host and path to every call, so all tests hit the same MilaFen
    /// database and pass only the switches they care about; returns the process exit code together
    /// with its captured output.
    /// </summary>
    static (int ExitCode, string Output) EWXL(params string[] args) =>
        Program.Uruchom("src/EWXL", "EWXL", ["-dbhost=127.0.0.1", "-dbpath=milafen", .. args]);

    /// <summary>
    /// Opens the ERPXL database; the assertion stops the test at once if the connection fails, so
    /// later queries never run without a connection.
    /// </summary>
    static OdbcDB XL()
    {
        var xl = new OdbcDB { Name = "ERPXL" };
        Assert.True(xl.Connect());
        return xl;
    }

    /// <summary>Kopia konfiguracji eksportu do ERP XL (EKSPKONF 9) lub innej wzorcowej</summary>
    internal static int Konfiguracja(MilaFenDb db, int wzor = 9)
    {
        // The id is reserved from the generator before the copy; if no row with id wzor exists,
        // INSERT ... SELECT copies nothing but the unused id is still returned.
        var id = db.GEN_ID("EKSPKONF_ID", 1);
        db.ExecuteNonQuery(@"INSERT INTO EKSPKONF (ID, NAZWA, OPCJE, IDSYSTEMOUT, WERSJAZRODLA, SERWER, SCIEZKA, LOGIN, HASLO, WAZNOSC, DODATKOWE)
            SELECT @ID, NAZWA, OPCJE, IDSYSTEMOUT, WERSJAZRODLA, SERWER, SCIEZKA, LOGIN, HASLO, WAZNOSC, DODATKOWE FROM EKSPKONF WHERE ID = @W", db.P("ID", id), db.P("W", wzor));
        return id;
    }

    /// <summary>
    /// Creates an export order header whose ILOSCPOZYCJI equals the number of pairs, with operator
    /// 1 and the given date; dodatkowe carries line-separated KEY=VALUE overrides of the
    /// configuration, and an old date makes the program treat the order as expired.
    /// </summary>
    internal static int Zlecenie(MilaFenDb db, int konf, string dodatkowe, DateTime data, params (int Tabela, int Rekord)[] pozycje)
    {
        var id = db.GEN_ID("EKSPHEAD_ID", 1);
        db.ExecuteNonQuery("INSERT INTO EKSPHEAD (ID, IDEKSPKONF, DATA, IDOPERATORA, ILOSCPOZYCJI, DODATKOWE) VALUES (@ID, @K, @DATA, 1, @N, @D)",
            db.P("ID", id), db.P("K", konf), db.P("DATA", data), db.P("N", pozycje.Length), db.P("D", dodatkowe));
        // Detail ids come from the generator inside the INSERT, so they increase in insertion
        // order; Statusy relies on that when it sorts by ID.
        foreach (var p in pozycje)
            db.ExecuteNonQuery("INSERT INTO EKSPDETAIL (ID, IDEKSPHEAD, IDTABELI, IDREKORDU) VALUES (GEN_ID(EKSPDETAIL_ID, 1), @H, @T, @R)",
                db.P("H", id), db.P("T", p.Tabela), db.P("R", p.Rekord));
        return id;
    }

    /// <summary>
    /// Only the short and full names vary; the other fields are fixed, and the NIP with a DE prefix
    /// is what the export test later looks for in Knt_NipPrefiks.
    /// </summary>
    internal static int Kontrahent(MilaFenDb db, string skrot)
    {
        var id = db.GEN_ID("KONTRAHENT_ID", 1);
        db.ExecuteNonQuery(@"INSERT INTO KONTRAHENT (ID, SKROTNAZWY, PELNANAZWA, ADRES, KODPOCZTOWY, IDMIASTO, IDKRAJ, PROSTYNIP, FIRMA, IDFORMYPLATNOSCI, IDMANAGERA)
            VALUES (@ID, @S, @N, 'ul. Polna 1', '00-950', 9003, 9004, 'DE123456789', 1, 3, 1)", db.P("ID", id), db.P("S", skrot), db.P("N", "Przedsiębiorstwo " + skrot));
        return id;
    }

    /// <summary>
    /// Passing usuniety: 1 flags the product as deleted, which the warnings test expects the export
    /// to reject.
    /// </summary>
    internal static int Towar(MilaFenDb db, string skrot, int idJednostki = 9001, int usuniety = 0)
    {
        var id = db.GEN_ID("TOWARY_ID", 1);
        db.ExecuteNonQuery("INSERT INTO TOWARY (ID, SKROTNAZWY, NAZWA, IDJEDNOSTKI, IDVAT, USUNIETY) VALUES (@ID, @S, @N, @J, 9002, @U)",
            db.P("ID", id), db.P("S", skrot), db.P("N", "Towar " + skrot), db.P("J", idJednostki), db.P("U", usuniety));
        return id;
    }

    /// <summary>
    /// With no products this creates an order with no lines, which the export rejects as having
    /// nothing to export.
    /// </summary>
    internal static int Zamowienie(MilaFenDb db, int kontrahent, params int[] towary)
    {
        var id = db.GEN_ID("ZAMHEAD_ID", 1);
        db.ExecuteNonQuery(@"INSERT INTO ZAMHEAD (ID, NUMER, NUMERSTR, IDFORMYPLATNOSCI, TERMINPLATNOSCI, TERMINREALIZACJI, DATAWAZNOSCI, IDWALUTY,
            IDMAGAZYNU, IDKONTRAHENTA, IDODBIORCYFPP, ILOSCPOZYCJI) VALUES (@ID, @ID, @S, 3, 7, 'TODAY', 'TODAY', 1, 9005, @K, @K, @N)",
            db.P("ID", id), db.P("S", $"ZO/{id}/T"), db.P("K", kontrahent), db.P("N", towary.Length));
        foreach (var (t, lp) in towary.Select((t, i) => (t, i + 1)))
            db.ExecuteNonQuery(@"INSERT INTO ZAMDETAIL (ID, IDHEAD, LP, IDTOWARU, NAZWA, ILOSC, IDJEDNOSTKI, IDVAT, CENAWAL, CENAWALDOK, RABATPROC)
                VALUES (GEN_ID(ZAMDETAIL_ID, 1), @H, @LP, @T, @N, @LP, 9001, 9002, 50, 50, -0.1)",
                db.P("H", id), db.P("LP", lp), db.P("T", t), db.P("N", $"pozycja {lp}"));
        return id;
    }

    /// <summary>
    /// Joins status and message with a space, so an empty message gives a value like "2 " with a
    /// trailing space; returns an empty array when the order has no details.
    /// </summary>
    internal static string[] Statusy(MilaFenDb db, int eksphead) =>
        db.GetDataTable("SELECT STATUS || ' ' || STATUSINFO FROM EKSPDETAIL WHERE IDEKSPHEAD = @H ORDER BY ID", out var dt, db.P("H", eksphead)) > 0
            ? dt.Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]).ToArray() : [];

    [Fact]
    public void Pomoc_IBrakKonfiguracjiEksportu()
    {
        // Only the help text is checked here, not the exit code.
        var (_, pomoc) = EWXL("-pomoc");
        Assert.Contains("-ekspkonf_id", pomoc);
        Assert.Contains("ID konfiguracji eksportu", pomoc);

        // Run without -ekspkonf_id, the program must fail with exit code 1 before doing any export
        // work.
        var (kod, wynik) = EWXL();
        Assert.Equal(1, kod);
        Assert.Contains("Nie określono konfiguracji eksportu (ekspkonf_id)!", wynik);
    }

    [Fact]
    public void BrakZlecenDoEksportu()
    {
        // A new configuration has no orders, so the run ends with exit code 0 and only reports
        // that there is nothing to export.
        var konf = Konfiguracja(Baza.MilaFen());
        var (kod, wynik) = EWXL($"-ekspkonf_id={konf}");
        Assert.Equal(0, kod);
        Assert.Contains("Brak zleceń do eksportu", wynik);
    }

    [Fact]
    public void Test_LogujeIWylogowujeOperatoraXL()
    {
        // In -test mode the program only logs in to ERP XL and out again; the check on CDN.Sesje
        // requires that no session is left without an end time.
        var (kod, wynik) = EWXL($"-ekspkonf_id={Konfiguracja(Baza.MilaFen())}", "-test");
        Assert.Equal(0, kod);
        Assert.Contains("Zalogowano", wynik);
        Assert.Contains("Test połączenia z ERP XL (baza ERPXL, operator ADMIN): OK", wynik);
        var xl = XL();
        Assert.Equal(0, xl.GetScalar("SELECT COUNT(*) FROM CDN.Sesje WHERE Ses_Koniec IS NULL", -1));
    }

    [Fact]
    public void Eksport_KontrahentTowarZamowienieIFakturaDoZS()
    {
        var db = Baza.MilaFen();
        // The suffix makes the names unique to this run, so ERP XL lookups by akronym or code find
        // only rows created by this test.
        var sufiks = db.GEN_ID("KONTRAHENT_ID");
        var k = Kontrahent(db, $"NOWY-{sufiks}");
        var t = Towar(db, $"TOWAR-A{sufiks}");
        var t2 = Towar(db, $"TOWAR-B{sufiks}");
        var z = Zamowienie(db, k, t, t2);
        var h = Zlecenie(db, Konfiguracja(db), "FAKHEAD_DO_ZS=1\r\nTOWARY_GRUPASCIEZKA=PODGRUPA", DateTime.Now, (25, k), (42, t), (52, z)); // towary bez podgrupy

        // The configuration id is read back from the header, which checks that the order was
        // stored under the copied configuration.
        var (kod, wynik) = EWXL($"-ekspkonf_id={db.GetScalar("SELECT IDEKSPKONF FROM EKSPHEAD WHERE ID = @H", 0, db.P("H", h))}");
        Assert.Equal(0, kod);
        Assert.Contains("Wyeksportowano 3/3", wynik);

        var xl = XL();
        // One query checks several mapped fields at once; -1 is returned if any of them differs,
        // and the assertion below then fails.
        var idk = xl.GetScalar("SELECT Knt_GIDNumer FROM CDN.KntKarty WHERE Knt_Akronim = ? AND Knt_NipPrefiks = 'DE' AND Knt_Kraj = 'PL' AND Knt_FormaPl = 2 AND Knt_OpiekunCzasStr = 'JKOWALSKI'", -1, xl.P("A", $"NOWY-{sufiks}"));
        var idt = xl.GetScalar("SELECT Twr_GIDNumer FROM CDN.TwrKarty WHERE Twr_Kod = ? AND Twr_StawkaPod = '23' AND Twr_GrupaPod = 'A'", -1, xl.P("K", $"TOWAR-A{sufiks}"));
        Assert.True(idk > 0 && idt > 0);
        Assert.Equal(1, xl.GetScalar("SELECT COUNT(*) FROM CDN.TwrKarty WHERE Twr_Kod = ?", 0, xl.P("K", $"TOWAR-B{sufiks}"))); // dodany z zamówienia
        Assert.True(xl.GetFirstRow(@"SELECT ZaN_GIDNumer, ZaN_Stan, ZaN_DokumentObcy, (SELECT SUM(ZaE_CenaUzgodniona * ZaE_Ilosc) FROM CDN.ZamElem WHERE ZaE_GIDNumer = ZaN_GIDNumer) Wartosc
            FROM CDN.ZamNag WHERE ZaN_KntNumer = ?", out var zam, xl.P("K", idk)));
        // Worked value: lines of 1 × 50 and 2 × 50 give 150, and 135 equals 150 less 10%, which
        // matches the RABATPROC of -0.1 set by Zamowienie.
        Assert.Equal((2, $"ZO/{z}/T", 135m), (zam.Get<int>("ZaN_Stan"), zam.Get<string>("ZaN_DokumentObcy"), zam.Get<decimal>("Wartosc")));
        // The invoice is found through its link to the ERP XL order, which confirms that
        // FAKHEAD_DO_ZS=1 produced an invoice tied to that order.
        Assert.True(xl.GetFirstRow("SELECT TrN_GIDNumer, TrN_Stan, CDN.NazwaObiektu(TrN_GIDTyp, TrN_GIDNumer, 0, 2) Numer, (SELECT COUNT(*) FROM CDN.TraElem WHERE TrE_GIDNumer = TrN_GIDNumer) Pozycje FROM CDN.TraNag WHERE TrN_ZaNNumer = ?",
            out var fs, xl.P("Z", zam.Get<int>("ZaN_GIDNumer"))));
        Assert.Equal((3, 2), (fs.Get<int>("TrN_Stan"), fs.Get<int>("Pozycje")));

        // IMPEKSP rows for system 9 record the ERP XL id, plus the akronym as NUMERDOK for
        // contractors, so a later run can recognise records that are already exported.
        Assert.Equal($"{idk} NOWY-{sufiks}", db.GetScalar("SELECT IDOUT || ' ' || NUMERDOK FROM IMPEKSP WHERE IDTABELI = 25 AND IDLICZ = @K AND IDSYSTEMOUT = 9", "", db.P("K", k)));
        Assert.Equal($"{idt}", db.GetScalar("SELECT IDOUT FROM IMPEKSP WHERE IDTABELI = 42 AND IDLICZ = @T AND IDSYSTEMOUT = 9", "", db.P("T", t)));
        Assert.Equal($"{fs.Get<int>("TrN_GIDNumer")} {fs.Get<string>("Numer")} 1 1 1", db.GetScalar("SELECT EXXID || ' ' || NUMEREXX || ' ' || STATUS || ' ' || STAN || ' ' || IDOPERATORAAKC FROM ZAMHEAD WHERE ID = @Z", "", db.P("Z", z)));
        // Only contractor and product details carry a message; the order detail succeeds with an
        // empty message.
        Assert.Equal([$"2 wyeksportowano 'NOWY-{sufiks}', id w ERP XL: {idk}", $"2 wyeksportowano 'TOWAR-A{sufiks}', id w ERP XL: {idt}", "2 "], Statusy(db, h));
        Assert.Equal("2 Wyeksportowano 3/3", db.GetScalar("SELECT STATUS || ' ' || STATUSINFO FROM EKSPHEAD WHERE ID = @H", "", db.P("H", h)));
    }

    [Fact]
    public void PobierzFakture_ZapisujeWydrukPdfDoKataloguEksportu()
    {
        var db = Baza.MilaFen();
        // The leftover file is removed first, so reading it later proves this run wrote it.
        var plik = "/tmp/milafen-eksport/FV 1_2026.pdf";
        File.Delete(plik);
        // The single detail points at an invoice record already present in the seeded database
        // instead of one created by the test.
        var h = Zlecenie(db, Konfiguracja(db), "", DateTime.Now, (4, 9001));

        var (kod, wynik) = EWXL($"-ekspkonf_id={db.GetScalar("SELECT IDEKSPKONF FROM EKSPHEAD WHERE ID = @H", 0, db.P("H", h))}");
        Assert.Equal(0, kod);
        Assert.Equal([$"2 fakturę FV 1/2026 zapisano do pliku {plik}"], Statusy(db, h));
        // Latin1 maps each byte to one character, so the PDF markers and text runs can be checked
        // as plain strings.
        var pdf = Encoding.Latin1.GetString(File.ReadAllBytes(plik));
        Assert.StartsWith("%PDF-1.4", pdf);
        Assert.EndsWith("%%EOF\n", pdf);
        Assert.Contains("(Faktura sprzeda\u008Fy FS-1/26) Tj", pdf);
        Assert.Contains("MONITOR-24", pdf);
        // The printed totals must add up: 758.70 net plus 174.50 VAT gives 933.20 gross.
        Assert.Contains("Razem netto: 758.70   VAT: 174.50   Brutto: 933.20", pdf);
    }

    [Fact]
    public void Ostrzezenia_PowiazanyUsunietyBezPozycjiIPrzeterminowany()
    {
        var db = Baza.MilaFen();
        var konf = Konfiguracja(db);
        var sufiks = db.GEN_ID("KONTRAHENT_ID");
        var k = Kontrahent(db, $"POWIAZANY-{sufiks}");
        // Links the contractor to an external record in system 9 in advance, so the export must
        // refuse it as already linked instead of creating a duplicate.
        db.ExecuteNonQuery("EXECUTE PROCEDURE SP_IMPEKSDODAJPOZYCJE(9, 1, 25, 25, '555', 'XL-555', @K, 0)", db.P("K", k));
        var t = Towar(db, $"USUNIETY-{sufiks}", usuniety: 1);
        var z = Zamowienie(db, k);
        // Baseline message count for operator 1; the run must add exactly two messages.
        var wiadomosci = db.GetScalar("SELECT COUNT(*) FROM WIADOMOSCI WHERE IDADRESATA = 1", 0);
        var h = Zlecenie(db, konf, "", DateTime.Now, (25, k), (42, t), (52, z));
        // A second order for the same configuration, 30 days old, must be marked expired without
        // any of its details being processed.
        var przeterminowane = Zlecenie(db, konf, "", DateTime.Now.AddDays(-30), (25, k));

        var (kod, wynik) = EWXL($"-ekspkonf_id={konf}");
        // Exit code 1 reports that at least one detail failed, while the header records 0 of 3
        // exported.
        Assert.Equal(1, kod);
        Assert.Equal([$"3 rekord 'POWIAZANY-{sufiks}' milafen://25/{k} jest już powiązany z rekordem w tym systemie zewnętrznym (XL-555, 555)",
            $"8 rekord 'USUNIETY-{sufiks}' został usunięty, eksport anulowany",
            $"5 rekord 'ZO/{z}/T' milafen://52/{z} nie ma pozycji do eksportu, eksport anulowany"], Statusy(db, h));
        Assert.Equal("4 Wyeksportowano 0/3", db.GetScalar("SELECT STATUS || ' ' || STATUSINFO FROM EKSPHEAD WHERE ID = @H", "", db.P("H", h)));
        Assert.Equal("6 zlecenie eksportu przeterminowane", db.GetScalar("SELECT STATUS || ' ' || STATUSINFO FROM EKSPHEAD WHERE ID = @H", "", db.P("H", przeterminowane)));
        Assert.Equal(["0 "], Statusy(db, przeterminowane));
        Assert.Contains("zlecenie eksportu przeterminowane", wynik);
        Assert.Equal(wiadomosci + 2, db.GetScalar("SELECT COUNT(*) FROM WIADOMOSCI WHERE IDADRESATA = 1", 0));
    }

    [Fact]
    public void Odrzucenia_IstniejacyWXLJednostkaKontrahentIRoznyNumerFaktury()
    {
        var db = Baza.MilaFen();
        var sufiks = db.GEN_ID("KONTRAHENT_ID");
        // This akronym has no suffix and is expected to exist in ERP XL already; the export gives
        // it status 10, stores the name in NUMERDOK and adds no IMPEKSP link.
        var istniejacy = Kontrahent(db, "KLIENT-XL");
        var jednostka = db.GEN_ID("SLOWNIK_ID", 1);
        // A new unit named 'opak.' that ERP XL does not know, so the product using it must be
        // rejected and not created there.
        db.ExecuteNonQuery("INSERT INTO SLOWNIK (ID, NAZWA) VALUES (@ID, 'opak.')", db.P("ID", jednostka));
        var t = Towar(db, $"OPAK-{sufiks}", jednostka);
        var z = Zamowienie(db, Kontrahent(db, $"BRAK-W-XL-{sufiks}"), Towar(db, $"TOWAR-Z{sufiks}"));
        var f = db.GEN_ID("FAKHEAD_ID", 1);
        // The procedure links this new invoice to external id 999, which the export must report as
        // a mismatch with the MilaFen invoice.
        db.ExecuteNonQuery("INSERT INTO FAKHEAD (ID, NUMER_STR, IDTYPU) VALUES (@F, 'FV 1/2026', 2)", db.P("F", f));
        db.ExecuteNonQuery("EXECUTE PROCEDURE SP_IMPEKSDODAJPOZYCJE(9, 1, 4, 4, '999', 'FS-9/26', @F, 0)", db.P("F", f));
        // nadpisanie parametru konfiguracji w zleceniu: bez dodawania kontrahentów z zamówienia
        var h = Zlecenie(db, Konfiguracja(db), "ZAMHEAD_DODAJ_KONTRAHENTA=0", DateTime.Now, (25, istniejacy), (42, t), (52, z), (4, f));

        var (kod, wynik) = EWXL($"-ekspkonf_id={db.GetScalar("SELECT IDEKSPKONF FROM EKSPHEAD WHERE ID = @H", 0, db.P("H", h))}");
        Assert.Equal(1, kod);
        // The program logs each configuration override taken from the order's DODATKOWE.
        Assert.Contains("zmiana konfiguracji eksportu: ZAMHEAD_DODAJ_KONTRAHENTA=0", wynik);
        Assert.Equal(["10 ", $"3 nieprawidłowa jednostka miary 'opak.' dla towaru 'OPAK-{sufiks}', załóż jednostkę w ERP XL i ponów eksport!",
            $"3 Kontrahent o akronimie 'BRAK-W-XL-{sufiks}' nie istnieje (dodaj kontrahenta aby wyeksportować ofertę / zamówienie)!",
            "3 id faktury w MilaFen różni się od id faktury w systemie zewnętrznym!"], Statusy(db, h));
        Assert.Equal("KLIENT-XL", db.GetScalar("SELECT NUMERDOK FROM EKSPDETAIL WHERE IDEKSPHEAD = @H AND IDTABELI = 25", "", db.P("H", h)));
        Assert.Equal(0, db.GetScalar("SELECT COUNT(*) FROM IMPEKSP WHERE IDTABELI = 25 AND IDLICZ = @K", -1, db.P("K", istniejacy)));
        var xl = XL();
        Assert.Equal(0, xl.GetScalar("SELECT COUNT(*) FROM CDN.TwrKarty WHERE Twr_Kod = ?", -1, xl.P("K", $"OPAK-{sufiks}")));
    }
}
