/*
 * Runs the IWRaks import program as a child process under a Polish locale and checks its summaries
 * and the rows it creates in MilaFen for import configuration 10. Each source record maps to its
 * MilaFen id through IMPEKSP, read with Id(), which returns -1 when no link exists. A MilaFen
 * connection is opened when each test instance is created and closed in Dispose. The change test
 * connects to the source database through Raks(), adds its own rows, imports, changes or deletes
 * them, imports again, and removes them in a finally block.
 */
using ZalleVia;
using ZalleVia.DB;

namespace MilaFen.Tests;

/// <summary>
/// IWRaks: import z Raks SQL (stand-in stubs/raks) do MilaFen - program uruchamiany z przełącznikami, sprawdzane wyjście i wiersze MilaFen
/// </summary>
public class RaksTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own connection, closed in
    /// Dispose.
    /// </summary>
    readonly MilaFenDb db = Baza.MilaFen();

    public void Dispose() => db.Disconnect();

    /// <summary>
    /// Program z polskimi ustawieniami regionalnymi: połączenie z Raks w zestawie NONE używa strony kodowej ANSI (1250)
    /// </summary>
    static (int ExitCode, string Output) IWRaks(params string[] args)
    {
        // LC_ALL is saved, set for the child process and restored in finally even when the run
        // throws. If it was unset, restoring null removes the variable again.
        var lcAll = Environment.GetEnvironmentVariable("LC_ALL");
        Environment.SetEnvironmentVariable("LC_ALL", "pl_PL.UTF-8");
        try { return Program.Uruchom("src/IWRaks", "IWRaks", args); }
        finally { Environment.SetEnvironmentVariable("LC_ALL", lcAll); }
    }

    /// <summary>
    /// Adds the database switches and import configuration 10 before the test's own switches.
    /// </summary>
    static (int ExitCode, string Output) Import(params string[] args) =>
        IWRaks(["-dbhost=127.0.0.1", "-dbpath=milafen", "-konfimport_id=10", .. args]);

    static FbDb Raks()
    {
        // Connects straight to the source database with the UTF8 charset so test rows with Polish
        // letters are written intact; the assert stops the test if the connection fails.
        var raks = new FbDb { Host = "127.0.0.1", Name = "raks", User = "SYSDBA", Pass = "masterkey", DBCharset = "UTF8" };
        Assert.True(raks.Connect());
        return raks;
    }

    /// <summary>Id MilaFen powiązany w IMPEKSP z identyfikatorem Raks (IDSYSTEMOUT = CodeFK.RaksSQL)</summary>
    int Id(int idTabeli, object idRaks) => db.GetScalar(
        "SELECT FIRST 1 IDLICZ FROM IMPEKSP WHERE IDTABELI = @T AND IDSYSTEMOUT = 10 AND WERSJAZRODLA = 1 AND IDOUT = @O ORDER BY IDIMPEKSP", -1,
        db.P("T", idTabeli), db.P("O", idRaks.ToString()));

    IDictionary<string, object> Wiersz(string sql, params object[] p)
    {
        // Parameters are named P0, P1 and so on by position to match @P0 in the SQL; a missing row
        // fails the assert with the SQL as the message.
        Assert.True(db.GetFirstRow(sql, out var row, p.Select((v, i) => db.P("P" + i, v)).ToArray()), sql);
        return row;
    }

    /// <summary>
    /// Returns the SLOWNIK name for an id, or an empty string when there is none.
    /// </summary>
    string Slownik(object id) => db.GetScalar("SELECT NAZWA FROM SLOWNIK WHERE ID = @ID", "", db.P("ID", id));

    [Fact]
    public void Pomoc_IUruchomienieBezKonfiguracji()
    {
        var pomoc = IWRaks("-pomoc").Output;
        Assert.Contains("-konfimport_id            ID konfiguracji importu (KONFIMPORT.IDKONFIMPORT), np: -konfimport_id=1", pomoc);
        Assert.Contains("-zwzadania_id", pomoc);
        Assert.Contains("-bzmoff                   Wyłącza logowanie wpisów BZM (brak zmian)", pomoc);

        // Without -konfimport_id the program exits with code 1 and prints sample parameters.
        var (kod, wynik) = IWRaks("-dbhost=127.0.0.1", "-dbpath=milafen");
        Assert.Equal(1, kod);
        Assert.Contains("BŁĄD: Nie określono konfiguracji importu (konfimport_id)!", wynik);
        Assert.Contains("Przykładowe parametry: -dbhost=127.0.0.1 -noclose -loglevel=0 -dbpath=alias -konfimport_id=51 -zwzadania_id=-23", wynik);
    }

    [Fact]
    public void Test_GrupyCenoweDlugosciIPowtorzeniaKodow()
    {
        // Test mode only reports price groups and code checks; no import summary may appear.
        var wynik = Import("-test", "-loglevel=0").Output;
        Assert.Contains(" 2 => Hurtowa => Cena A", wynik);
        Assert.Contains(" 4 => Eksportowa => * brak *", wynik);
        Assert.Contains("Znaleziono 2 kontrahentów z kodem dłuższym niż 30 znaków!", wynik);
        Assert.Contains("Znaleziono powtórzenia kontrahentów (biorąc pod uwagę 30 znaków)!", wynik);
        // "HURTOWNIA ELEKTRYCZNA POLNOC S" is exactly 30 characters, the shared prefix of two
        // longer codes, reported with count 2.
        Assert.Contains("HURTOWNIA ELEKTRYCZNA POLNOC S;2", wynik);
        Assert.Contains("Zakończono pracę w trybie testowym", wynik);
        Assert.DoesNotContain("Magazyny: przetworzono", wynik);
    }

    [Fact]
    public void Import_MagazynyTowaryZdjeciaIStany()
    {
        // A full import; 0 means success with no warnings.
        var (kod, wynik) = Import("-loglevel=0");
        Assert.Equal(0, kod);
        Assert.Contains("AFTERIMPORT(1) = 0", wynik); // procedury przed i po imporcie towarów
        Assert.Contains("Magazyny: przetworzono 2,", wynik);
        Assert.Contains("Towary: przetworzono 5,", wynik);
        Assert.Contains("Zdjęcia i opisy towarów: przetworzono 5,", wynik);
        Assert.Contains("Stany magazynowe: przetworzono 4,", wynik);

        // magazyny z MAGAZYNDEF (MG, SKL) jako słownik; ZEW spoza listy i archiwalny STARY pominięte
        db.GetDataTable("SELECT INFOSTRING FROM SLOWNIK WHERE IDRODZAJU = 1 AND INFOSTRING IN ('MG', 'SKL', 'ZEW', 'STARY') ORDER BY 1", out var magazyny);
        Assert.Equal(new[] { "MG", "SKL" }, magazyny.Rows.Cast<System.Data.DataRow>().Select(r => r.Get<string>("INFOSTRING")));

        var wiertarka = Wiersz("SELECT * FROM TOWARY WHERE ID = @P0", Id(42, 1));
        Assert.Equal("WIERTARKA 800W", wiertarka.Get<string>("SKROTNAZWY"));
        Assert.Equal(new[] { 369m, 300m, 280m, 260m }, new[] { "CENA0", "CENA1", "CENA2", "CENAZAKUPU" }.Select(c => wiertarka.Get<decimal>(c)));
        // MG holds 15 (checked below), so the 18 includes 3 from SKL.
        Assert.Equal(18m, wiertarka.Get<decimal>("ILOSC")); // MG + SKL, bez ZEW
        Assert.Equal("23%", Slownik(wiertarka["IDVAT"]));
        Assert.Equal("Elektronarzędzia", Slownik(wiertarka["IDGRUPYTOWAROWEJ"]));
        // The photo bytes start with a GIF header.
        Assert.Equal("GIF89a", wiertarka.Get<byte[]>("ZDJECIE").GetString()[..6]);
        Assert.Equal(1, db.GetScalar("SELECT IDRODZAJ FROM TOWARY WHERE ID = @ID", -1, db.P("ID", Id(42, 3)))); // usługa

        // OPIS is stored as RTF bytes and decoded to text before checking.
        var opis = db.GetScalar<byte[]>("SELECT OPIS FROM TOWARY WHERE ID = @ID", null, db.P("ID", Id(42, 2))).GetString();
        Assert.StartsWith(@"{\rtf1", opis);
        Assert.Contains("Młotek stalowy 500 g, trzonek z drewna jesionowego", opis);

        Assert.Equal(15m, db.GetScalar("SELECT S.ILOSC FROM STANY S JOIN SLOWNIK M ON M.ID = S.IDMAGAZYNU WHERE S.IDTOWARU = @T AND M.INFOSTRING = 'MG'",
            0m, db.P("T", Id(42, 1))));
    }

    [Fact]
    public void Import_Kontrahenci()
    {
        // Five contractors processed.
        Assert.Contains("Kontrahenci: przetworzono 5,", Import().Output);

        var budmax = Wiersz("SELECT * FROM KONTRAHENT WHERE ID = @P0", Id(25, 1));
        Assert.Equal("BUDMAX Sp. z o.o.", budmax.Get<string>("PELNANAZWA"));
        Assert.Equal("5260001246", budmax.Get<string>("PROSTYNIP"));
        Assert.Equal(new[] { "Prosta", "10", "2", "600 100 200", "22 111 22 34", "biuro@budmax.pl" },
            new[] { "ADRES", "ADRESDOM", "ADRESMIESZKANIE", "TELEFON2", "FAX", "EMAIL" }.Select(c => budmax.Get<string>(c)));
        Assert.Equal("Warszawa", Slownik(budmax["IDMIASTO"]));
        Assert.Equal("ODBIORCA", Slownik(budmax["IDTYPKONTRAHENTA"]));
        Assert.Equal(1, budmax.Get<int>("GRUPACENOWA")); // cennik Raks 2 = cena A
        Assert.Equal(10000m, budmax.Get<decimal>("LIMITWARTOSC"));
        Assert.Equal(new[] { 3, 14, 1 }, new[] { "IDFORMYPLATNOSCI", "TERMINPLATNOSCI", "IDMANAGERA" }.Select(c => budmax.Get<int>(c))); // przelew, Jan Kowalski
    }

    [Fact]
    public void Kontrahenci_LaczeniePoNipKodyDo30ZnakowIOsobyBezNip()
    {
        Import();
        // wpisany ręcznie STAL-HURT połączony po NIP z kontrahentem Raks 2, bez dublowania
        Assert.Equal(1, db.GetScalar("SELECT COUNT(*) FROM KONTRAHENT WHERE PROSTYNIP = '6340197711'", 0));
        // The contractor linked to source record 2 is the existing MilaFen row with code STALHURT,
        // not a new row.
        Assert.Equal("STALHURT", db.GetScalar("SELECT SKROTNAZWY FROM KONTRAHENT WHERE ID = @ID", "", db.P("ID", Id(25, 2))));
        // kody dłuższe niż 30 znaków skracane; dwa oddziały o wspólnym początku kodu pozostają osobnymi kontrahentami
        Assert.NotEqual(Id(25, 3), Id(25, 4));
        // Both codes are cut to the same 30 characters, yet two rows exist.
        Assert.Equal(2, db.GetScalar("SELECT COUNT(*) FROM KONTRAHENT WHERE SKROTNAZWY = 'HURTOWNIA ELEKTRYCZNA POLNOC S'", 0));
        // osoba prywatna bez NIP (opcja importu bez NIP), miasto z poczty
        var nowak = Wiersz("SELECT * FROM KONTRAHENT WHERE ID = @P0", Id(25, 5));
        Assert.Equal("PRYWATNY", nowak.Get<string>("INFORMACJA"));
        Assert.Equal("Warszawa", Slownik(nowak["IDMIASTO"]));
    }

    [Fact]
    public void Import_FakturyPozycjeIWplaty()
    {
        // Summaries for invoices, their lines and payments.
        var wynik = Import().Output;
        Assert.Contains("Faktury: przetworzono 5,", wynik);
        Assert.Contains("Pozycje faktur: przetworzono 6,", wynik);
        Assert.Contains("Wpłaty: przetworzono 4,", wynik);

        var fs = Wiersz("SELECT * FROM FAKHEAD WHERE ID = @P0", Id(4, 101));
        Assert.Equal("FS 1/2026", fs.Get<string>("NUMER_STR"));
        Assert.Equal(Id(25, 1), fs.Get<int>("IDKONTRAHENTA"));
        // The compensation payment checked below accounts for 309.1 of WPLATA 809.1.
        Assert.Equal(new[] { 700m, -30m, 139.1m, 809.1m }, new[] { "NETTO", "RABATNETTO", "VAT", "WPLATA" }.Select(c => fs.Get<decimal>(c)));
        Assert.Equal("Prosta 10/2", fs.Get<string>("ADRES"));
        Assert.Equal(10, fs.Get<int>("IDKONFIMPORT"));

        var wiertarka = Wiersz("SELECT * FROM FAKDETAIL WHERE IDFAKHEAD = @P0 AND LP = 1", fs["ID"]);
        Assert.Equal(new[] { 2m, 300m, 15m, 250m }, new[] { "ILOSC", "CENANETTO", "RABATNETTO", "ZAKUPNETTO" }.Select(c => wiertarka.Get<decimal>(c)));
        Assert.Equal(Id(42, 1), wiertarka.Get<int>("IDTOWARU"));

        // korekta ilości: cena i rabat jako różnice po i przed korektą
        var korekta = Wiersz("SELECT * FROM FAKDETAIL WHERE IDFAKHEAD = @P0 AND LP = 1", Id(4, 103));
        // Price and rebate unchanged by the correction give differences of 0, while the quantity
        // difference is -1.
        Assert.Equal(new[] { -1m, 0m, 0m }, new[] { "ILOSC", "CENANETTO", "RABATNETTO" }.Select(c => korekta.Get<decimal>(c)));

        // Payment form 7 holds the compensation, with its document number kept in OPIS.
        var kompensata = Wiersz("SELECT * FROM FAKWPLATY WHERE IDFAKHEAD = @P0 AND IDFORMYPLATNOSCI = 7", fs["ID"]);
        Assert.Equal(309.1m, kompensata.Get<decimal>("KWOTA"));
        Assert.Equal("KOMP 1/2026", kompensata.Get<string>("OPIS"));

        // paragon na kontrahenta dla paragonów, faktura zakupu, faktura sprzed okresu importu pominięta
        Assert.Equal(db.GetScalar("SELECT ID FROM KONTRAHENT WHERE SKROTNAZWY = 'KLIENT DETALICZNY'", 0),
            db.GetScalar("SELECT IDKONTRAHENTA FROM FAKHEAD WHERE ID = @ID", 0, db.P("ID", Id(4, 105))));
        Assert.Equal(1, db.GetScalar("SELECT IDTYPU FROM FAKHEAD WHERE ID = @ID", 0, db.P("ID", Id(4, 104))));
        // No IMPEKSP link, so this invoice was not imported.
        Assert.Equal(-1, Id(4, 106));
    }

    [Fact]
    public void Import_DokumentyMagazynowe()
    {
        var wynik = Import().Output;
        Assert.Contains("Dokumenty magazynowe: przetworzono 2,", wynik);
        Assert.Contains("Pozycje dokumentów magazynowych: przetworzono 2,", wynik);

        var pz = Wiersz("SELECT * FROM MAGHEAD WHERE ID = @P0", Id(79, "PZ1"));
        // The goods receipt note is linked to source contractor 2 and purchase invoice 104.
        Assert.Equal(new[] { 3, Id(25, 2), Id(4, 104) }, new[] { "IDTYPU", "IDKONTRAHENTA", "IDFAKHEAD" }.Select(c => pz.Get<int>(c)));
        var wz = Wiersz("SELECT * FROM MAGHEAD WHERE ID = @P0", Id(79, "WZ1"));
        Assert.Equal("Wydano kierowcy", wz.Get<string>("UWAGI"));
        Assert.Equal(Id(4, 101), wz.Get<int>("IDFAKHEAD"));
        // Item rows are found by their source id in IDOUT.
        var poz = Wiersz("SELECT * FROM MAGDETAIL WHERE IDMAGHEAD = @P0 AND IDOUT = 'WZP1'", wz["ID"]);
        Assert.Equal(new[] { 2m, 300m, 15m }, new[] { "ILOSC", "CENANETTO", "RABATNETTO" }.Select(c => poz.Get<decimal>(c)));
        Assert.Equal(-1, Id(79, "WZ2")); // magazyn ZEW spoza importu
    }

    [Fact]
    public void DrugieUruchomienie_PoZmianachWRaks_AktualizujeArchiwizujeIUsuwa()
    {
        // n is random so that the rows this test adds do not clash with existing source rows or
        // with earlier runs.
        var raks = Raks();
        var n = Random.Shared.Next(1000, 1000000); // własne wiersze testu w Raks, usuwane na końcu
        // Every "900" in the SQL becomes n, including inside text values. The tax id '1110009000'
        // with n = 1234 becomes '11100012340', because only the 900 before the last 0 is replaced.
        void Sql(string sql) => raks.ExecuteNonQuery(sql.Replace("900", n.ToString()));
        try
        {
            Sql("INSERT INTO R3_CONTACTS (ID, SHORT_NAME, FULL_NAME, TAXID, STREET, PLACE, PURCHASER) VALUES (900, 'TEST900', 'Test 900', '1110009000', 'Stara', 'Łódź', 1)");
            Sql("INSERT INTO GM_TOWARY (ID, ID_TOWARU, SKROT, NAZWA, STAWKAVAT, JEDNOSTKA, TYP) VALUES (900, 900, 'TOWAR900', 'Towar 900', 1, 1, 'Towar')");
            Sql("INSERT INTO GM_MAGAZYN (ID_TOWAR, MAGNUM, ILOSC, CENA_ZAKUPU, DATA_ZAKUPU) VALUES (900, 1, 4, 10, CURRENT_DATE)");
            Sql("INSERT INTO R3_ACCOUNT_DOCUMENTS (ID, DOC_KIND_ID, DOC_ID, DOCUMENT_NUMBER) VALUES (900, 4, 900, 'FS 900/2026')");
            Sql("INSERT INTO GM_FS (ID, ID_PLATNIKA, MAGNUM, NR, NUMER, PLN_WARTOSC_NETTO, DATA_WYSTAWIENIA, MAGAZYNOWY) VALUES (900, 900, 2, 900, 'FS 900/2026', 40, CURRENT_DATE, 0)");
            Sql("INSERT INTO GM_FSPOZ (ID, ID_GLOWKI, LP, ID_TOWARU, ID_STAWKI, STAWKA, ILOSC, CENA_KATALOGOWA, CENA_SP_PLN_NETTO) VALUES (900, 900, 1, 2, 1, 23, 1, 40, 40)");
            // The first import must create links for the new contractor, product and invoice, plus
            // one stock row.
            Import();
            var (kontrahent, towar, faktura) = (Id(25, n), Id(42, n), Id(4, n));
            Assert.True(kontrahent > 0 && towar > 0 && faktura > 0);
            Assert.Equal(1, db.GetScalar("SELECT COUNT(*) FROM STANY WHERE IDTOWARU = @T", 0, db.P("T", towar)));

            // Changes the contractor's street and deletes the product, its stock and the invoice,
            // child rows before their parents.
            Sql("UPDATE R3_CONTACTS SET STREET = 'Nowa' WHERE ID = 900");
            Sql("DELETE FROM GM_MAGAZYN WHERE ID_TOWAR = 900");
            Sql("DELETE FROM GM_TOWARY WHERE ID = 900");
            Sql("DELETE FROM GM_FSPOZ WHERE ID_GLOWKI = 900");
            Sql("DELETE FROM GM_FS WHERE ID = 900");
            Sql("DELETE FROM R3_ACCOUNT_DOCUMENTS WHERE ID = 900");
            var wynik = Import().Output;
            // The removed product is neither added nor updated; it is counted once by archiving.
            Assert.Contains("Towary: przetworzono 5, dodano 0, zaaktualizowano 0", wynik);
            Assert.Matches(@"Archiwizacja towarów: przetworzono \d+, zaarchiwizowano 1,", wynik);
            Assert.Matches(@"Usuwanie faktur: przetworzono \d+, usunięto 1,", wynik);

            Assert.Equal("Nowa", db.GetScalar("SELECT ADRES FROM KONTRAHENT WHERE ID = @ID", "", db.P("ID", kontrahent)));
            // The product row remains, marked ARC = 1, while its stock rows are gone.
            Assert.Equal(1, db.GetScalar("SELECT ARC FROM TOWARY WHERE ID = @ID", 0, db.P("ID", towar)));
            Assert.Equal(0, db.GetScalar("SELECT COUNT(*) FROM STANY WHERE IDTOWARU = @T", -1, db.P("T", towar)));
            // The invoice header and lines are deleted from MilaFen and its IMPEKSP link is
            // removed.
            Assert.Equal(0, db.GetScalar("SELECT COUNT(*) FROM FAKHEAD WHERE ID = @F", -1, db.P("F", faktura)));
            Assert.Equal(0, db.GetScalar("SELECT COUNT(*) FROM FAKDETAIL WHERE IDFAKHEAD = @F", -1, db.P("F", faktura)));
            Assert.Equal(-1, Id(4, n));
        }
        finally
        {
            // Runs even when asserts fail. Rows already deleted by the test simply match nothing.
            foreach (var sql in new[] { "DELETE FROM GM_FSPOZ WHERE ID_GLOWKI = 900", "DELETE FROM GM_FS WHERE ID = 900", "DELETE FROM R3_ACCOUNT_DOCUMENTS WHERE ID = 900",
                "DELETE FROM GM_MAGAZYN WHERE ID_TOWAR = 900", "DELETE FROM GM_TOWARY WHERE ID = 900", "DELETE FROM R3_CONTACTS WHERE ID = 900" })
                Sql(sql);
            raks.Disconnect();
        }
    }

    [Fact]
    public void PonownyImportBezZmianWRaks_NieDodajeINieZmienia()
    {
        // A first import brings MilaFen up to date, so the second one must change nothing.
        Import();
        var powiazania = db.GetScalar("SELECT COUNT(*) FROM IMPEKSP", 0);
        var wynik = Import().Output;
        var podsumowania = wynik.Split('\n').Where(l => l.Contains(": przetworzono") && l.Contains("dodano")).ToList();
        // Ten summary lines report counts of added rows; each must show zero added and zero
        // updated, and the link count must not grow.
        Assert.Equal(10, podsumowania.Count);
        Assert.All(podsumowania, l => Assert.Contains("dodano 0, zaaktualizowano 0,", l));
        Assert.Equal(powiazania, db.GetScalar("SELECT COUNT(*) FROM IMPEKSP", 0));
    }

    [Fact]
    public void ZadanieWsadowe_PostepIBlokada()
    {
        // Progress is reset to 0 so a value above 0 after the run proves the import updated it.
        db.ExecuteNonQuery("UPDATE ZWZADANIA SET POSTEP = 0 WHERE ID = 1");
        Assert.Equal(0, Import("-zwzadania_id=1").ExitCode);

        Assert.True(db.GetScalar("SELECT POSTEP FROM ZWZADANIA WHERE ID = 1", 0) > 0);
        // The lock for object type 1000 and configuration 10 must be gone after a normal end.
        Assert.Equal(0, db.GetScalar("SELECT COUNT(*) FROM BLOKADY WHERE TYPOBIEKTU = 1000 AND IDOBIEKTU = 10", -1));
    }

    [Fact]
    public void Blokada_PozostawionaPrzezPrzerwanyImport_WstrzymujeUruchomienie()
    {
        // Inserts a leftover lock with id -10 so that the cleanup deletes only this row.
        db.ExecuteNonQuery("INSERT INTO BLOKADY (IDBLOKADY, TYPOBIEKTU, IDOBIEKTU, OPERATOR, DATACZAS) VALUES (-10, 1000, 10, 'SYSDBA', CURRENT_TIMESTAMP)");
        try
        {
            var (kod, wynik) = Import();
            // The run stops with code 1 before importing anything.
            Assert.Equal(1, kod);
            Assert.Contains("Nie można uruchomić aplikacji - poprzednie jej działanie nie zakończyło się prawidłowo", wynik);
            Assert.DoesNotContain("Magazyny: przetworzono", wynik);
        }
        finally
        {
            db.ExecuteNonQuery("DELETE FROM BLOKADY WHERE IDBLOKADY = -10");
        }
    }

    [Fact]
    public void BledneKonfiguracjeImportu()
    {
        // A configuration id with no KONFIMPORT row.
        Assert.Contains("Nie udało się pobrać konfiguracji importu o ID = 999!", IWRaks("-dbhost=127.0.0.1", "-dbpath=milafen", "-konfimport_id=999").Output);

        // A configuration whose program type is not RaksSQL must be rejected before any connection
        // to the source database.
        db.ExecuteNonQuery("INSERT INTO KONFIMPORT (IDKONFIMPORT, TYPPROGRAMU, SERWER) VALUES (9999, 12, '127.0.0.1:raks')"); // Subiekt nexo
        try
        {
            var (kod, wynik) = IWRaks("-dbhost=127.0.0.1", "-dbpath=milafen", "-konfimport_id=9999");
            Assert.Equal(1, kod);
            Assert.Contains("Konfiguracja importu o podanym ID = 9999 nie dotyczy programu RaksSQL", wynik);
            Assert.DoesNotContain("Łączenie z bazą danych RaksSQL", wynik);
        }
        finally
        {
            db.ExecuteNonQuery("DELETE FROM KONFIMPORT WHERE IDKONFIMPORT = 9999");
        }
    }
}
