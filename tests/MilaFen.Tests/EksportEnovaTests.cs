/*
 * Runs the EWEnova program end to end against a MilaFen database and an ODBC source named ENOVA,
 * then checks both sides. Each test builds its own records, with codes suffixed by a fresh
 * KONTRAHENT_ID generator value. It creates an export order with Zlecenie, passing pairs of (table
 * id, record id), and launches the program with that order's configuration id. Results are read
 * back from enova tables (Kontrahenci, Towary, Skladniki, DokHandlowe), from MilaFen link columns
 * (IMPEKSP, ZAMHEAD.EXXID/NUMEREXX), and from per-item statuses and the header. Each status text
 * starts with a numeric code.
 */
using System.Text;
using ZalleVia;
using ZalleVia.DB;
using static MilaFen.Tests.EksportXLTests;

namespace MilaFen.Tests;

/// <summary>
/// EWEnova: eksport zleceń z MilaFen do enova365 - stand-iny stubs/enova (baza firmy przez ODBC, Soneta.Start.dll w /opt/enova).
/// Każdy test ma własną kopię konfiguracji EKSPKONF 11 i własne zlecenia; rekordy testów mają kody z sufiksem z generatora.
/// </summary>
public class EksportEnovaTests
{
    /// <summary>
    /// Puts the database host and path before the caller's arguments, so tests pass only the
    /// configuration id and switches such as -test. The result pairs the exit code with the
    /// captured output.
    /// </summary>
    static (int ExitCode, string Output) EWEnova(params string[] args) =>
        Program.Uruchom("src/EWEnova", "EWEnova", ["-dbhost=127.0.0.1", "-dbpath=milafen", .. args]);

    /// <summary>
    /// Looks up the header's IDEKSPKONF and passes it as -ekspkonf_id, so the program is pointed at
    /// a configuration, not at the header itself. GetScalar falls back to 0 when the header row is
    /// missing.
    /// </summary>
    static (int ExitCode, string Output) Eksport(MilaFenDb db, int eksphead) =>
        EWEnova($"-ekspkonf_id={db.GetScalar("SELECT IDEKSPKONF FROM EKSPHEAD WHERE ID = @H", 0, db.P("H", eksphead))}");

    /// <summary>
    /// Fails the test at once if Connect returns false, so later queries never run on a closed
    /// connection.
    /// </summary>
    static OdbcDB Enova()
    {
        var e = new OdbcDB { Name = "ENOVA" };
        Assert.True(e.Connect());
        return e;
    }

    /// <summary>
    /// Turns a plain item into a product. IDRODZAJ 2 and MODYFIKATOR 'z instrukcją' show up in
    /// enova as Typ 'Produkt' and Opis 'z instrukcją'. Each component gets a TOWARYPOWIAZANE row
    /// with quantity 2, which shows up as Skladniki.Ilosc 2.
    /// </summary>
    static int Produkt(MilaFenDb db, string skrot, params int[] skladniki)
    {
        var id = Towar(db, skrot);
        db.ExecuteNonQuery("UPDATE TOWARY SET IDRODZAJ = 2, MODYFIKATOR = 'z instrukcją' WHERE ID = @T", db.P("T", id));
        foreach (var s in skladniki)
            db.ExecuteNonQuery("INSERT INTO TOWARYPOWIAZANE (ID, IDTOWARU, IDTOWARUPOWIAZANEGO, ILOSC) VALUES (GEN_ID(TOWARYPOWIAZANE_ID, 1), @T, @S, 2)",
                db.P("T", id), db.P("S", s));
        return id;
    }

    /// <summary>
    /// Table and column names are spliced into the SQL text; only the value and the id go in as
    /// parameters.
    /// </summary>
    static void Ustaw(MilaFenDb db, string tabela, int id, string kolumna, object wartosc) =>
        db.ExecuteNonQuery($"UPDATE {tabela} SET {kolumna} = @W WHERE ID = @ID", db.P("W", wartosc), db.P("ID", id));

    /// <summary>
    /// Header status and info joined by a space, e.g. "2 Wyeksportowano 3/3", or "" if there is no
    /// row.
    /// </summary>
    static string Naglowek(MilaFenDb db, int eksphead) =>
        db.GetScalar("SELECT STATUS || ' ' || STATUSINFO FROM EKSPHEAD WHERE ID = @H", "", db.P("H", eksphead));

    /// <summary>
    /// Makes two runs with -test. The first must log in and leave no enova session with a null end
    /// time. The second points the configuration at a copy of Soneta.Start.dll with a different
    /// version and must fail before any login.
    /// </summary>
    [Fact]
    public void Wersja_ZgodnaZEnovaLogujeNiezgodnaOdrzucona()
    {
        var db = Baza.MilaFen();
        var (kod, wynik) = EWEnova($"-ekspkonf_id={Konfiguracja(db, 11)}", "-test");
        Assert.Equal(0, kod);
        Assert.Contains("Zalogowano", wynik);
        Assert.Contains("Test połączenia z enova365 (baza ENOVA, operator Administrator): OK", wynik);
        // Zero open sessions means the test run closed its own session; -1 is only the fallback
        // when no value is returned.
        Assert.Equal(0, Enova().GetScalar("SELECT COUNT(*) FROM Sesje WHERE Koniec IS NULL", -1));

        // Soneta.Start.dll innego wydania enova365
        var katalog = Directory.CreateTempSubdirectory().FullName;
        // Latin1 maps each byte 0–255 to one char and back, so this round trip changes only the
        // version text and leaves every other byte of the binary as it was.
        var dll = Encoding.Latin1.GetString(File.ReadAllBytes("/opt/enova/Soneta.Start.dll"));
        File.WriteAllBytes(Path.Combine(katalog, "Soneta.Start.dll"), Encoding.Latin1.GetBytes(dll.Replace("2412.1.3.0", "2506.0.1.0")));
        var konf = Konfiguracja(db, 11);
        // SCIEZKA is the directory the program reads Soneta.Start.dll from, as the expected error
        // message quoting this directory shows.
        db.ExecuteNonQuery("UPDATE EKSPKONF SET SCIEZKA = @S WHERE ID = @ID", db.P("S", katalog), db.P("ID", konf));
        (kod, wynik) = EWEnova($"-ekspkonf_id={konf}", "-test");
        Assert.Equal(1, kod);
        Assert.Contains($"Sprawdź czy podany katalog '{katalog}' jest prawidłowy, ewentualnie zmień ustawienia. (4)", wynik);
        Assert.DoesNotContain("Logowanie do enova365", wynik);
    }

    [Fact]
    public void Eksport_KontrahentProduktZeSkladnikamiIZamowienie()
    {
        var db = Baza.MilaFen();
        var sufiks = db.GEN_ID("KONTRAHENT_ID");
        var k = Kontrahent(db, $"NOWY-{sufiks}");
        Ustaw(db, "KONTRAHENT", k, "USER1", "Hurt");
        var s1 = Towar(db, $"MYSZ-{sufiks}");
        // Builds an eight-character CN code from the last four digits of the suffix, zero padded:
        // suffix 123456 gives "84713456", suffix 7 gives "84710007".
        var cn = $"8471{sufiks % 10000:D4}";
        Ustaw(db, "TOWARY", s1, "USER1", cn);
        var s2 = Towar(db, $"PODKLADKA-{sufiks}");
        var p = Produkt(db, $"ZESTAW-{sufiks}", s1, s2);
        var z = Zamowienie(db, k, p, Towar(db, $"KABEL-{sufiks}"));
        Ustaw(db, "ZAMHEAD", z, "USER1", "pilne");
        // Only three pairs are listed (25 customer, 42 product, 52 order); components s1 and s2
        // must still reach enova through the product.
        var h = Zlecenie(db, Konfiguracja(db, 11), "", DateTime.Now, (25, k), (42, p), (52, z));

        var (kod, wynik) = Eksport(db, h);
        Assert.Equal(0, kod);
        Assert.Contains("Wyeksportowano 3/3", wynik);

        var e = Enova();
        var idk = e.GetScalar(@"SELECT k.ID FROM Kontrahenci k JOIN Cechy c ON c.Tabela = 'Kontrahenci' AND c.Rekord = k.ID AND c.Nazwa = 'Branża' AND c.Wartosc = 'Hurt'
            WHERE Kod = ? AND EuVAT = 'DE' AND NIP = '123456789' AND Miejscowosc = 'Kraków' AND PodatnikVAT = 'Tak' AND VATLiczonyOd = 'Netto'", -1, e.P("K", $"NOWY-{sufiks}"));
        var idp = e.GetScalar("SELECT ID FROM Towary WHERE Kod = ? AND Typ = 'Produkt' AND MagazynKompletacji = 'PROD' AND Opis = 'z instrukcją' AND KrajPochodzenia = 'PL'",
            -1, e.P("K", $"ZESTAW-{sufiks}"));
        Assert.True(idk > 0 && idp > 0);
        // s2 has no CN code, so COALESCE yields '' and its entry ends with "2 ", the quantity
        // followed by a trailing space.
        Assert.Equal($"MYSZ-{sufiks} 2 {cn}|PODKLADKA-{sufiks} 2 ", e.GetScalar(@"SELECT string_agg(s.Towar || ' ' || s.Ilosc::int || ' ' || COALESCE(t.KodCN, ''), '|' ORDER BY s.Lp)
            FROM Skladniki s JOIN Towary t ON t.Kod = s.Towar WHERE s.Produkt = ?", "", e.P("P", idp)));
        // The order is found by NumerObcy in the ZO/{id}/T form. Wartosc sums quantity × price,
        // reduced by the percentage discount, over all positions.
        Assert.True(e.GetFirstRow(@"SELECT ID, NumerPelny, Definicja || ' ' || Stan || ' ' || Magazyn || ' ' || Pracownik || ' ' || Opis Dane,
            (SELECT SUM(Ilosc * Cena * (100 - Rabat) / 100) FROM PozycjeDokHan WHERE Dokument = ID) Wartosc FROM DokHandlowe WHERE NumerObcy = ?", out var dok, e.P("N", $"ZO/{z}/T")));
        Assert.Equal(("ZO Zatwierdzony MAG JKOWALSKI pilne", 135m), (dok.Get<string>("Dane"), dok.Get<decimal>("Wartosc")));

        int[] ids = [.. new[] { $"MYSZ-{sufiks}", $"PODKLADKA-{sufiks}" }.Select(t => e.GetScalar("SELECT ID FROM Towary WHERE Kod = ?", -1, e.P("K", t)))];
        // The expected list relies on ORDER BY IDTABELI, IDLICZ giving the customer first, then
        // s1, s2 and p in the order they were created. The component rows show that items exported
        // through a product also get IMPEKSP links.
        db.GetDataTable("SELECT IDTABELI || ' ' || IDOUT || ' ' || NUMERDOK FROM IMPEKSP WHERE IDSYSTEMOUT = 11 AND (IDTABELI = 25 AND IDLICZ = @K OR IDTABELI = 42 AND IDLICZ IN (@P, @S1, @S2)) ORDER BY IDTABELI, IDLICZ",
            out var dt, db.P("K", k), db.P("P", p), db.P("S1", s1), db.P("S2", s2));
        Assert.Equal([$"25 {idk} NOWY-{sufiks}", $"42 {ids[0]} MYSZ-{sufiks}", $"42 {ids[1]} PODKLADKA-{sufiks}", $"42 {idp} ZESTAW-{sufiks}"],
            dt.Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]));
        // After export, the order keeps the enova document id and full number.
        Assert.Equal($"{dok.Get<int>("ID")} {dok.Get<string>("NumerPelny")}", db.GetScalar("SELECT EXXID || ' ' || NUMEREXX FROM ZAMHEAD WHERE ID = @Z", "", db.P("Z", z)));
        // Only the three listed pairs get status rows; the components exported along the way do
        // not.
        Assert.Equal([$"2 wyeksportowano 'NOWY-{sufiks}', id w enova365: {idk}", $"2 wyeksportowano 'ZESTAW-{sufiks}', id w enova365: {idp}",
            $"2 wyeksportowano 'ZO/{z}/T', id w enova365: {dok.Get<int>("ID")}"], Statusy(db, h));
        Assert.Equal("2 Wyeksportowano 3/3", Naglowek(db, h));
    }

    /// <summary>
    /// Exports an invoice (table 4) that the test does not create. The printout is saved under the
    /// invoice number, with slashes turned into underscores.
    /// </summary>
    [Fact]
    public void PobierzFakture_ZapisujeWydrukPdfDoKataloguEksportu()
    {
        var db = Baza.MilaFen();
        var plik = "/tmp/milafen-eksport/FV_1_2026.pdf";
        // Deleting the file first ensures the checks read a file written by this run.
        File.Delete(plik);
        var h = Zlecenie(db, Konfiguracja(db, 11), "", DateTime.Now, (4, 11001));

        Assert.Equal(0, Eksport(db, h).ExitCode);
        Assert.Equal([$"2 fakturę FV/1/2026 zapisano do pliku {plik}"], Statusy(db, h));
        // Latin1 keeps each byte as one char, so the PDF text operators can be searched as plain
        // strings.
        var pdf = Encoding.Latin1.GetString(File.ReadAllBytes(plik));
        Assert.StartsWith("%PDF-1.4", pdf);
        Assert.Contains("(Faktura sprzeda\u008Fy FV/1/2026) Tj", pdf);
        Assert.Contains("KABEL-USB", pdf);
        // 944.00 × 23% = 217.12, and 944.00 + 217.12 = 1161.12.
        Assert.Contains("Razem netto: 944.00   VAT: 217.12   Brutto: 1161.12", pdf);
    }

    /// <summary>
    /// Six pairs, each meeting a different rejection. The run exits with 1, nothing is exported,
    /// and one message is added for addressee 1.
    /// </summary>
    [Fact]
    public void Odrzucenia_IstniejacyJednostkaKodCNMagazynPracownikIFaktura()
    {
        var db = Baza.MilaFen();
        var sufiks = db.GEN_ID("KONTRAHENT_ID");
        var istniejacy = Kontrahent(db, "KLIENT-ENOVA");
        var jednostka = db.GEN_ID("SLOWNIK_ID", 1);
        // Unit 'opak.' gets a fresh dictionary id, with a name that enova is expected not to know.
        db.ExecuteNonQuery("INSERT INTO SLOWNIK (ID, NAZWA) VALUES (@ID, 'opak.')", db.P("ID", jednostka));
        var opak = Towar(db, $"OPAK-{sufiks}", jednostka);
        var bezCN = Towar(db, $"BEZCN-{sufiks}");
        Ustaw(db, "TOWARY", bezCN, "USER1", "99999999");
        var magazyn = db.GEN_ID("SLOWNIK_ID", 1);
        // INFOSTRING 'ZEWN' is the warehouse code that appears in the rejection.
        db.ExecuteNonQuery("INSERT INTO SLOWNIK (ID, NAZWA, INFOSTRING) VALUES (@ID, 'Magazyn zewnętrzny', 'ZEWN')", db.P("ID", magazyn));
        var zMagazyn = Zamowienie(db, Kontrahent(db, $"K1-{sufiks}"), Towar(db, $"T1-{sufiks}"));
        Ustaw(db, "ZAMHEAD", zMagazyn, "IDMAGAZYNU", magazyn);
        var zPracownik = Zamowienie(db, Kontrahent(db, $"K2-{sufiks}"), Towar(db, $"T2-{sufiks}"));
        var f = db.GEN_ID("FAKHEAD_ID", 1);
        // The invoice number is built from the suffix and a past year, so no matching document
        // exists in the accounting system.
        db.ExecuteNonQuery("INSERT INTO FAKHEAD (ID, NUMER_STR, IDTYPU) VALUES (@F, @N, 2)", db.P("F", f), db.P("N", $"FV/{sufiks}/1999"));
        var wiadomosci = db.GetScalar("SELECT COUNT(*) FROM WIADOMOSCI WHERE IDADRESATA = 1", 0);
        // nadpisanie parametrów konfiguracji w zleceniu: bez dodawania kodów CN, pracownik spoza enova365
        var h = Zlecenie(db, Konfiguracja(db, 11), "TOWARY_CN_DODAWAJ=0\r\nZAMHEAD_PRACOWNIK=NOWAK", DateTime.Now,
            (25, istniejacy), (42, opak), (42, bezCN), (52, zMagazyn), (52, zPracownik), (4, f));

        var (kod, wynik) = Eksport(db, h);
        Assert.Equal(1, kod);
        // Statuses come back in the order of the pairs passed to Zlecenie, so the first four match
        // the customer, the unit, the CN code and the warehouse.
        Assert.Equal(["3 kontrahent jest już powiązany z rekordem w enova365 (KLIENT-ENOVA, 1001)",
            $"3 nieprawidłowa jednostka miary 'opak.' dla towaru 'OPAK-{sufiks}' milafen://42/{opak}, załóż jednostkę w enova365 i ponów eksport!",
            $"3 kod CN '99999999' towaru 'BEZCN-{sufiks}' nie istnieje w enova365, dodaj kod i ponów eksport!",
            "3 magazyn ZEWN nie istnieje w enova365!"], Statusy(db, h)[..4]);
        // The database foreign-key text for employee NOWAK is embedded in a general error message;
        // the parentheses are escaped because this is a regex.
        Assert.Matches($"^3 w czasie eksportu 'ZO/{zPracownik}/T' wystąpił błąd: .* - Key \\(pracownik\\)=\\(NOWAK\\) is not present in table \"pracownicy\".$", Statusy(db, h)[4]);
        Assert.Equal($"3 nie znaleziono dokumentu FV/{sufiks}/1999 w systemie FK!", Statusy(db, h)[5]);
        Assert.Equal("4 Wyeksportowano 0/6", Naglowek(db, h));
        Assert.Equal(wiadomosci + 1, db.GetScalar("SELECT COUNT(*) FROM WIADOMOSCI WHERE IDADRESATA = 1", 0));
        var e = Enova();
        // Rejected items must leave no rows in enova.
        Assert.Equal(0, e.GetScalar("SELECT COUNT(*) FROM Towary WHERE Kod IN (?, ?)", -1, e.P("A", $"OPAK-{sufiks}"), e.P("B", $"BEZCN-{sufiks}")));
        Assert.Equal(0, e.GetScalar("SELECT COUNT(*) FROM DokHandlowe WHERE NumerObcy = ?", -1, e.P("N", $"ZO/{zPracownik}/T")));
    }

    /// <summary>
    /// Exports a supplier and a product, changes both in MilaFen, then reruns with update switches
    /// and adds a purchase order meant for the buffer.
    /// </summary>
    [Fact]
    public void Aktualizacja_KontrahentaIKompletacjiZamowienieZakupuWBuforze()
    {
        var db = Baza.MilaFen();
        var sufiks = db.GEN_ID("KONTRAHENT_ID");
        var k = Kontrahent(db, $"DOSTAWCA-{sufiks}");
        var s1 = Towar(db, $"CZESC-A{sufiks}");
        var s2 = Towar(db, $"CZESC-B{sufiks}");
        var p = Produkt(db, $"KOMPLET-{sufiks}", s1, s2);
        var konf = Konfiguracja(db, 11);
        // The first run creates the records. Their enova ids are read so the second run can be
        // shown to update the same rows.
        Assert.Equal(0, Eksport(db, Zlecenie(db, konf, "", DateTime.Now, (25, k), (42, p))).ExitCode);
        var e = Enova();
        var idk = e.GetScalar("SELECT ID FROM Kontrahenci WHERE Kod = ?", -1, e.P("K", $"DOSTAWCA-{sufiks}"));
        var idp = e.GetScalar("SELECT ID FROM Towary WHERE Kod = ?", -1, e.P("K", $"KOMPLET-{sufiks}"));

        Ustaw(db, "KONTRAHENT", k, "PELNANAZWA", "Nowa nazwa dostawcy");
        // Removing s1 from the product must remove it from enova Skladniki when
        // TOWARY_AKTUALIZUJ_KOMPLETACJE=1.
        db.ExecuteNonQuery("DELETE FROM TOWARYPOWIAZANE WHERE IDTOWARU = @P AND IDTOWARUPOWIAZANEGO = @S", db.P("P", p), db.P("S", s1));
        var z = Zamowienie(db, k, s1);
        // IDTYPU 2 is expected to arrive with definition ZD, not ZO.
        Ustaw(db, "ZAMHEAD", z, "IDTYPU", 2);
        db.ExecuteNonQuery("UPDATE ZAMDETAIL SET CENAWALDOK = 40 WHERE IDHEAD = @Z", db.P("Z", z));
        var h = Zlecenie(db, konf, "KONTRAHENT_AKTUALIZUJ_DANE=1\r\nTOWARY_AKTUALIZUJ_DANE=1\r\nTOWARY_AKTUALIZUJ_KOMPLETACJE=1\r\nZAMHEAD_BUFOR=1",
            DateTime.Now, (25, k), (42, p), (52, z));

        Assert.Equal(0, Eksport(db, h).ExitCode);
        Assert.Equal([$"2 zaktualizowano 'DOSTAWCA-{sufiks}', id w enova365: {idk}", $"2 zaktualizowano 'KOMPLET-{sufiks}', id w enova365: {idp}"], Statusy(db, h)[..2]);
        Assert.Equal("Nowa nazwa dostawcy", e.GetScalar("SELECT Nazwa FROM Kontrahenci WHERE ID = ?", "", e.P("ID", idk)));
        Assert.Equal($"CZESC-B{sufiks}", e.GetScalar("SELECT string_agg(Towar, '|') FROM Skladniki WHERE Produkt = ?", "", e.P("P", idp)));
        // The order has a single item, so SUM(Cena) equals the 40 set on ZAMDETAIL.
        Assert.Equal($"ZD Bufor DOSTAWCA-{sufiks} 40.00", e.GetScalar(@"SELECT Definicja || ' ' || Stan || ' ' || Kontrahent || ' ' || (SELECT SUM(Cena) FROM PozycjeDokHan WHERE Dokument = ID)
            FROM DokHandlowe WHERE NumerObcy = ?", "", e.P("N", $"ZO/{z}/T")));
    }
}
