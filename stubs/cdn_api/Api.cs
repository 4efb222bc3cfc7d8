// Stand-in biblioteki cdn_api20240.net (API Comarch ERP XL, instalowanej razem z XL; ERPXLConnector wczytuje ją
// z katalogu Ekspkonf.Sciezka). Funkcje, które wywołuje ERPXLConnector, pracują na bazie stand-in XL (PostgreSQL,
// stubs/erpxl) przez ODBC: baza XL o nazwie Baza to źródło danych ODBC (DSN) o tej nazwie. Logowanie operatora
// (CDN.OpeKarty, sesje w CDN.Sesje), kontrahent, towar, zamówienie z pozycjami i jego zamknięcie, FS z zamówienia,
// opisy błędów, wydruk dokumentu do pliku PDF. Daty w formacie Clarion (dni od 28.12.1800), jak w XL.
using System.Data.Odbc;
using System.Globalization;

namespace cdn_api;

public static class cdn_api
{
    const int Wersja = 20240;
    const int GIDTypZam = 960, GIDTypFS = 2033, GIDFirma = 1;

    record Sesja(int Id, OdbcConnection Db);
    class Dokument(Sesja s, int typ, int gidNumer)
    {
        public Sesja S = s;
        public int Typ = typ, GIDNumer = gidNumer, Lp;
    }

    static readonly Dictionary<int, Sesja> sesje = new();
    static readonly Dictionary<int, Dokument> dokumenty = new();
    static Sesja? biezaca;
    static int uchwyt;

    // opisy błędów zwracanych przez funkcje (numer funkcji jak w XLOpisBledu); 1 = zły identyfikator sesji/dokumentu w każdej
    static readonly Dictionary<(int, int), string> Bledy = new()
    {
        [(12, 2)] = "Nie podano akronimu kontrahenta",
        [(12, 3)] = "Kontrahent o podanym akronimie już istnieje",
        [(26, 2)] = "Nie podano kodu towaru",
        [(26, 3)] = "Towar o podanym kodzie już istnieje",
        [(26, 4)] = "Nie znaleziono jednostki miary",
        [(41, 2)] = "Nie znaleziono kontrahenta o podanym akronimie",
        [(41, 3)] = "Nie znaleziono kontrahenta docelowego",
        [(41, 4)] = "Nieprawidłowy typ zamówienia",
        [(42, 2)] = "Nie znaleziono towaru o podanym kodzie",
        [(42, 3)] = "Nieprawidłowa ilość",
        [(43, 2)] = "Zamówienie nie ma pozycji",
        [(1, 2)] = "Nie znaleziono zamówienia",
        [(1, 3)] = "Zamówienie nie jest potwierdzone",
        [(1, 4)] = "Nieprawidłowy typ dokumentu",
        [(2, 2)] = "Nie znaleziono pozycji zamówienia",
        [(7, 2)] = "Dokument nie ma pozycji",
        [(87, 2)] = "Nie znaleziono definicji wydruku",
        [(87, 3)] = "Obsługiwany jest tylko wydruk do pliku",
        [(87, 4)] = "Nie znaleziono dokumentu spełniającego filtr",
        [(87, 5)] = "Nie można zapisać pliku wydruku",
    };

    public static int XLLogin(XLLoginInfo_20240 info, ref int sessionId)
    {
        if (info.Wersja != Wersja) return -1;
        if (string.IsNullOrEmpty(info.ProgramID)) return -3;
        if (string.IsNullOrEmpty(info.Baza)) return -8;
        var db = new OdbcConnection(new OdbcConnectionStringBuilder { Dsn = info.Baza }.ConnectionString);
        try { db.Open(); }
        catch (OdbcException) { return -7; }
        var haslo = Skalar(db, "SELECT Ope_Haslo FROM cdn.OpeKarty WHERE Ope_Ident = ?", info.OpeIdent ?? "");
        var blad = haslo == null ? -6 : (string)haslo != (info.OpeHaslo ?? "") ? -5 : 0;
        if (blad != 0)
        {
            db.Dispose();
            return blad;
        }
        sessionId = Convert.ToInt32(Skalar(db, "INSERT INTO cdn.Sesje (Ses_OpeIdent, Ses_ProgramID) VALUES (?, ?) RETURNING Ses_Id", info.OpeIdent, info.ProgramID));
        sesje[sessionId] = biezaca = new Sesja(sessionId, db);
        return 0;
    }

    public static int XLLogout(int sessionId)
    {
        if (!sesje.Remove(sessionId, out var s)) return 1;
        Wykonaj(s.Db, "UPDATE cdn.Sesje SET Ses_Koniec = now() WHERE Ses_Id = ?", sessionId);
        s.Db.Dispose();
        if (biezaca == s) biezaca = null;
        return 0;
    }

    public static int XLPolaczenie(XLPolaczenieInfo_20240 info)
    {
        if (biezaca == null) return 1;
        info.Serwer = biezaca.Db.DataSource;
        info.Baza = biezaca.Db.Database;
        return 0;
    }

    public static int XLSprawdzWersje(ref int wersja)
    {
        wersja = Wersja;
        return 0;
    }

    public static int XLOpisBledu(XLKomunikatInfo_20240 info)
    {
        info.OpisBledu = info.Blad == 1 ? "Nieprawidłowy identyfikator sesji lub dokumentu"
            : Bledy.GetValueOrDefault((info.Funkcja, info.Blad), $"Nieznany błąd {info.Blad} funkcji {info.Funkcja}");
        info.Ostrzezenie = 0;
        return 0;
    }

    public static int XLNowyKontrahent(int sessionId, ref int id, XLKontrahentInfo_20240 info)
    {
        if (!sesje.TryGetValue(sessionId, out var s)) return 1;
        if (string.IsNullOrWhiteSpace(info.Akronim)) return 2;
        if (Skalar(s.Db, "SELECT Knt_GIDNumer FROM cdn.KntKarty WHERE Knt_Akronim = ?", info.Akronim) != null) return 3;
        info.GIDNumer = id = Wstaw(s.Db, "cdn.KntKarty", "Knt_", info, ("Knt_Nip", info.NipE ?? ""));
        return 0;
    }

    public static int XLNowyTowar(int sessionId, ref int id, XLTowarInfo_20240 info)
    {
        if (!sesje.TryGetValue(sessionId, out var s)) return 1;
        if (string.IsNullOrWhiteSpace(info.Kod)) return 2;
        if (Skalar(s.Db, "SELECT Twr_GIDNumer FROM cdn.TwrKarty WHERE Twr_Kod = ?", info.Kod) != null) return 3;
        if (Skalar(s.Db, "SELECT Naz_GIDLp FROM cdn.Nazwy WHERE Naz_GIDTyp = 144 AND Naz_Nazwa = ?", info.Jm ?? "") == null) return 4;
        info.GIDNumer = id = Wstaw(s.Db, "cdn.TwrKarty", "Twr_", info);
        return 0;
    }

    public static int XLNowyDokumentZam(int sessionId, ref int docHandle, XLDokumentZamNagInfo_20240 info)
    {
        if (!sesje.TryGetValue(sessionId, out var s)) return 1;
        if (info.Typ != 5 && info.Typ != 6) return 4;
        var knt = Skalar(s.Db, "SELECT Knt_GIDNumer FROM cdn.KntKarty WHERE Knt_Akronim = ?", info.Akronim ?? "");
        if (knt == null) return 2;
        if (!string.IsNullOrEmpty(info.AkronimDocelowego) && Skalar(s.Db, "SELECT Knt_GIDNumer FROM cdn.KntKarty WHERE Knt_Akronim = ?", info.AkronimDocelowego) == null) return 3;
        var rok = Data(info.DataWystawienia).Year;
        var numer = Skalar(s.Db, "SELECT COALESCE(MAX(ZaN_ZamNumer), 0) + 1 FROM cdn.ZamNag WHERE ZaN_Typ = ? AND ZaN_ZamRok = ?", info.Typ, rok);
        info.GIDNumer = Wstaw(s.Db, "cdn.ZamNag", "ZaN_", info, ("ZaN_ZamNumer", numer), ("ZaN_ZamRok", rok), ("ZaN_KntNumer", knt));
        info.GIDTyp = GIDTypZam;
        info.GIDFirma = GIDFirma;
        dokumenty[docHandle = ++uchwyt] = new Dokument(s, GIDTypZam, info.GIDNumer);
        return 0;
    }

    public static int XLDodajPozycjeZam(int docHandle, XLDokumentZamElemInfo_20240 info)
    {
        if (!dokumenty.TryGetValue(docHandle, out var d) || d.Typ != GIDTypZam) return 1;
        var twr = Wiersze(d.S.Db, "SELECT Twr_GIDNumer, Twr_Nazwa, Twr_Jm FROM cdn.TwrKarty WHERE Twr_Kod = ?", info.Towar ?? "").FirstOrDefault();
        if (twr == null) return 2;
        var ilosc = Liczba(info.Ilosc);
        if (ilosc <= 0) return 3;
        var cena = Liczba(info.CenaKatalogowa);
        var rabat = Liczba(info.Rabat);
        Wykonaj(d.S.Db, @"INSERT INTO cdn.ZamElem VALUES (?, ?, ?, ?, ?, ?, ?, CAST(? AS numeric), ?, CAST(? AS numeric), CAST(? AS numeric),
            CAST(? AS numeric), ?, ?, ?, ?, ?, ?)", GIDTypZam, d.GIDNumer, ++d.Lp, twr[0], info.Towar, info.Nazwa ?? twr[1], info.Opis, Tekst(ilosc),
            info.JmZ ?? twr[2], Tekst(cena), Tekst(rabat), Tekst(Math.Round(cena * (100 - rabat) / 100, 2)), info.Waluta, info.KursL, info.KursM,
            info.StawkaVAT, info.GrupaVAT, info.FlagaVat);
        info.GIDTyp = GIDTypZam;
        info.GIDFirma = GIDFirma;
        info.GIDNumer = d.GIDNumer;
        info.GIDLp = d.Lp;
        return 0;
    }

    public static int XLZamknijDokumentZam(int docHandle, XLZamkniecieDokumentuZamInfo_20240 info)
    {
        if (!dokumenty.TryGetValue(docHandle, out var d) || d.Typ != GIDTypZam) return 1;
        if (d.Lp == 0) return 2;
        // tryb 0 = pozostaw w buforze, inny = potwierdź
        Wykonaj(d.S.Db, "UPDATE cdn.ZamNag SET ZaN_Stan = ? WHERE ZaN_GIDNumer = ?", info.TrybZamkniecia == 0 ? 1 : 2, d.GIDNumer);
        dokumenty.Remove(docHandle);
        return 0;
    }

    public static int XLNowyDokument(int sessionId, ref int docHandle, XLDokumentNagInfo_20240 info)
    {
        if (!sesje.TryGetValue(sessionId, out var s)) return 1;
        if (info.Typ != GIDTypFS) return 4;
        var zam = Wiersze(s.Db, "SELECT ZaN_Stan, ZaN_Akronim FROM cdn.ZamNag WHERE ZaN_GIDNumer = ? AND ZaN_GIDTyp = ? AND ZaN_GIDFirma = ?",
            info.ZamNumer, info.ZamTyp, info.ZamFirma).FirstOrDefault();
        if (zam == null) return 2;
        if (Convert.ToInt32(zam[0]) != 2) return 3;
        var dzis = Clarion(DateTime.Today);
        var numer = Skalar(s.Db, "SELECT COALESCE(MAX(TrN_TrNNumer), 0) + 1 FROM cdn.TraNag WHERE TrN_GIDTyp = ? AND TrN_TrNRok = ?", info.Typ, DateTime.Today.Year);
        info.GIDNumer = Convert.ToInt32(Skalar(s.Db, @"INSERT INTO cdn.TraNag (TrN_GIDTyp, TrN_TrNNumer, TrN_TrNRok, TrN_KntAkronim, TrN_Data, TrN_DataSpr,
            TrN_Termin, TrN_Forma, TrN_Opis, TrN_ZaNNumer) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?) RETURNING TrN_GIDNumer", info.Typ, numer,
            DateTime.Today.Year, zam[1], dzis, info.DataSpr > 0 ? info.DataSpr : dzis, info.Termin, info.Forma, info.Opis, info.ZamNumer));
        dokumenty[docHandle = ++uchwyt] = new Dokument(s, GIDTypFS, info.GIDNumer);
        return 0;
    }

    public static int XLDodajPozycje(int docHandle, XLDokumentElemInfo_20240 info)
    {
        if (!dokumenty.TryGetValue(docHandle, out var d) || d.Typ != GIDTypFS) return 1;
        // pozycja FS przepisana z pozycji zamówienia (cena po rabacie)
        var n = Wykonaj(d.S.Db, @"INSERT INTO cdn.TraElem SELECT ?, ?, ?, ZaE_TwrKod, ZaE_TwrNazwa, ZaE_Ilosc, ZaE_Jm, ZaE_CenaUzgodniona,
            ZaE_StawkaPod, ZaE_GrupaPod, ZaE_FlagaVat, ZaE_GIDNumer, ZaE_GIDLp FROM cdn.ZamElem
            WHERE ZaE_GIDNumer = ? AND ZaE_GIDLp = ? AND ZaE_GIDTyp = ?", GIDTypFS, d.GIDNumer, d.Lp + 1, info.ZamNumer, info.ZamLp, info.ZamTyp);
        if (n == 0) return 2;
        d.Lp++;
        return 0;
    }

    public static int XLZamknijDokument(int docHandle, XLZamkniecieDokumentuInfo_20240 info)
    {
        if (!dokumenty.TryGetValue(docHandle, out var d) || d.Typ != GIDTypFS) return 1;
        if (d.Lp == 0) return 2;
        // tryb 1 = pozostaw w buforze, 0 = zatwierdź
        Wykonaj(d.S.Db, "UPDATE cdn.TraNag SET TrN_Stan = ? WHERE TrN_GIDNumer = ?", info.Tryb == 1 ? 1 : 3, d.GIDNumer);
        dokumenty.Remove(docHandle);
        return 0;
    }

    public static int XLWykonajPodanyWydruk(XLWydrukInfo_20240 info)
    {
        if (biezaca == null) return 1;
        var db = biezaca.Db;
        var nazwa = Skalar(db, "SELECT Wyd_Nazwa FROM cdn.Wydruki WHERE Wyd_Zrodlo = ? AND Wyd_Id = ? AND Wyd_Format = ?", info.Zrodlo, info.Wydruk, info.Format);
        if (nazwa == null) return 2;
        if (info.DrukujDoPliku != 1 || string.IsNullOrEmpty(info.PlikDocelowy)) return 3;
        var strony = Wiersze(db, $@"SELECT TrN_GIDNumer, cdn.NazwaObiektu(TrN_GIDTyp, TrN_GIDNumer, 0, 2), TrN_Data, TrN_DataSpr, TrN_KntAkronim,
            COALESCE(Knt_Nazwa1, ''), COALESCE(Knt_Nip, ''), TrN_DokumentObcy, TrN_Termin
            FROM cdn.TraNag LEFT JOIN cdn.KntKarty ON Knt_Akronim = TrN_KntAkronim WHERE {info.FiltrSQL} ORDER BY TrN_GIDNumer")
            .Select(n => Wydruk.Faktura((string)nazwa, n, Wiersze(db, @"SELECT TrE_TwrKod, TrE_TwrNazwa, TrE_Ilosc, TrE_Jm, TrE_Cena, TrE_StawkaPod
                FROM cdn.TraElem WHERE TrE_GIDNumer = ? ORDER BY TrE_GIDLp", n[0]))).ToList();
        if (strony.Count == 0) return 4;
        try { Stubs.Pdf.Zapisz(info.PlikDocelowy, strony); }
        catch (IOException) { return 5; }
        catch (UnauthorizedAccessException) { return 5; }
        return 0;
    }

    internal static DateTime Data(int clarion) => new DateTime(1800, 12, 28).AddDays(clarion);
    static int Clarion(DateTime d) => (int)(d.Date - new DateTime(1800, 12, 28)).TotalDays;
    static decimal Liczba(string s) => decimal.TryParse(s?.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0;
    static string Tekst(decimal d) => d.ToString(CultureInfo.InvariantCulture);

    static OdbcCommand Polecenie(OdbcConnection db, string sql, object[] p)
    {
        var cmd = new OdbcCommand(sql, db);
        foreach (var v in p)
            cmd.Parameters.Add(new OdbcParameter { Value = v ?? DBNull.Value });
        return cmd;
    }

    static object? Skalar(OdbcConnection db, string sql, params object[] p)
    {
        using var cmd = Polecenie(db, sql, p);
        var v = cmd.ExecuteScalar();
        return v is DBNull ? null : v;
    }

    static int Wykonaj(OdbcConnection db, string sql, params object[] p)
    {
        using var cmd = Polecenie(db, sql, p);
        return cmd.ExecuteNonQuery();
    }

    static List<object[]> Wiersze(OdbcConnection db, string sql, params object[] p)
    {
        using var cmd = Polecenie(db, sql, p);
        using var r = cmd.ExecuteReader();
        var wynik = new List<object[]>();
        while (r.Read())
        {
            var w = new object[r.FieldCount];
            r.GetValues(w);
            wynik.Add(w);
        }
        return wynik;
    }

    // nowy rekord z pól struktury API: kolumna <prefiks><pole> (bez Wersja i identyfikatorów GID*), zwraca <prefiks>GIDNumer
    static int Wstaw(OdbcConnection db, string tabela, string prefiks, object info, params (string, object)[] dodatkowe)
    {
        var pola = info.GetType().GetFields().Where(f => f.Name != "Wersja" && !f.Name.StartsWith("GID"))
            .Select(f => (prefiks + f.Name, f.GetValue(info))).Concat(dodatkowe).ToArray();
        return Convert.ToInt32(Skalar(db, $"INSERT INTO {tabela} ({string.Join(", ", pola.Select(i => i.Item1))}) VALUES ({string.Join(", ", pola.Select(_ => "?"))}) RETURNING {prefiks}GIDNumer",
            pola.Select(i => i.Item2).ToArray()));
    }
}
