// Stand-in interfejsu enova365 (Soneta.Start.dll z katalogu instalacyjnego enova365, EKSPKONF.SCIEZKA, skąd wczytuje go
// EnovaConnector): logowanie operatora do firmy, zapis karty kontrahenta i towaru (dodanie albo aktualizacja, cechy,
// składniki produktu), kod CN, nowy dokument handlowy z pozycjami (numeracja wg definicji i roku, bufor albo zatwierdzenie),
// wydruk dokumentu do pliku PDF. Pracuje na bazie stand-in firmy (stubs/enova/enova.sql, PostgreSQL przez ODBC):
// firma o nazwie X to źródło danych ODBC (DSN) o tej nazwie. Błędy zgłasza wyjątkiem EnovaException.
using System.Data.Odbc;
using System.Globalization;

namespace Soneta;

public class EnovaException(string message) : Exception(message);

// karty i dokumenty: pola = kolumny tabel bazy firmy; pola bez wartości (null) nie są zapisywane
public class Kontrahent
{
    public int ID;
    public string Kod, Nazwa, EuVAT, NIP, Adres, KodPocztowy, Miejscowosc, Kraj, Telefon, Email, WWW, Uwagi, EFaktura, PodatnikVAT,
        FormaPrawna, VATLiczonyOd, RodzajVATSprzedazy, RodzajVATZakupu;
    public int? TerminPlatnosci, Blokada;
    public Dictionary<string, string> Cechy = [];
}

public class Towar
{
    public int ID;
    public string Kod, Nazwa, Typ, Jednostka, StawkaVAT, EAN, Opis, KodCN, KrajPochodzenia, MagazynKompletacji;
    public int? Blokada;
    public Dictionary<string, string> Cechy = [];
    public List<Skladnik>? Skladniki; // null = składniki bez zmian
}

public class Skladnik
{
    public string Towar;
    public decimal? Ilosc;
}

public class Dokument
{
    public int ID;
    public string Definicja, NumerPelny, Kontrahent, Odbiorca, Magazyn, Pracownik, NumerObcy, Opis, Waluta, Stan;
    public DateTime? Data, TerminRealizacji;
    public int? TerminPlatnosci;
    public Dictionary<string, string> Cechy = [];
    public List<Pozycja> Pozycje = [];
}

public class Pozycja
{
    public string Towar, Opis, Jednostka, StawkaVAT;
    public decimal? Ilosc, Cena, Rabat;
}

public sealed class Sesja : IDisposable
{
    readonly OdbcConnection db;
    OdbcTransaction? tr;
    int id;

    Sesja(OdbcConnection db) => this.db = db;

    public static Sesja Zaloguj(string firma, string operatorNazwa, string haslo)
    {
        var db = new OdbcConnection(new OdbcConnectionStringBuilder { Dsn = firma ?? "" }.ConnectionString);
        try { db.Open(); }
        catch (OdbcException) { throw new EnovaException($"Nie znaleziono firmy '{firma}'"); }
        var s = new Sesja(db);
        if (s.Skalar("SELECT Haslo FROM Operatorzy WHERE Nazwa = ?", operatorNazwa) is not string h || h != (haslo ?? ""))
        {
            db.Dispose();
            throw new EnovaException($"Nieprawidłowa nazwa operatora lub hasło ('{operatorNazwa}')");
        }
        s.id = Convert.ToInt32(s.Skalar("INSERT INTO Sesje (Operator) VALUES (?) RETURNING ID", operatorNazwa));
        return s;
    }

    public void Dispose()
    {
        Skalar("UPDATE Sesje SET Koniec = now() WHERE ID = ?", id);
        db.Dispose();
    }

    public int Zapisz(Kontrahent k) => k.ID = Karta("Kontrahenci", k, k.ID, k.Cechy);

    public int Zapisz(Towar t)
    {
        if (t.Skladniki?.Count > 0 && t.Typ != "Produkt")
            throw new EnovaException($"Składniki może mieć tylko produkt ('{t.Kod}')");
        return t.ID = Karta("Towary", t, t.ID, t.Cechy, id =>
        {
            if (t.Skladniki == null) return;
            Skalar("DELETE FROM Skladniki WHERE Produkt = ?", id);
            foreach (var (s, lp) in t.Skladniki.Select((s, i) => (s, i + 1)))
                Dodaj("Skladniki", s, "", ("Produkt", id), ("Lp", lp));
        });
    }

    public void DodajKodCN(string kod) => WTransakcji(() => Skalar("INSERT INTO KodyCN (Kod) VALUES (?)", kod));

    public int Zapisz(Dokument d)
    {
        if (d.Pozycje.Count == 0)
            throw new EnovaException("Dokument nie ma pozycji");
        d.Data ??= DateTime.Today;
        return WTransakcji(() =>
        {
            var rok = d.Data.Value.Year;
            var numer = Convert.ToInt32(Skalar("SELECT COALESCE(MAX(Numer), 0) + 1 FROM DokHandlowe WHERE Definicja = ? AND Rok = ?", d.Definicja, rok));
            var numerPelny = $"{d.Definicja}/{numer}/{rok}";
            d.ID = Convert.ToInt32(Dodaj("DokHandlowe", d, " RETURNING ID", ("Numer", numer), ("Rok", rok), ("NumerPelny", numerPelny)));
            foreach (var (p, lp) in d.Pozycje.Select((p, i) => (p, i + 1)))
                Dodaj("PozycjeDokHan", p, "", ("Dokument", d.ID), ("Lp", lp));
            ZapiszCechy("DokHandlowe", d.ID, d.Cechy);
            d.NumerPelny = numerPelny;
            return d.ID;
        });
    }

    public void Drukuj(int idDokumentu, string plik)
    {
        var n = Wiersze(@"SELECT df.Nazwa, d.NumerPelny, d.Data, d.TerminPlatnosci, d.Kontrahent, k.Nazwa, k.EuVAT || k.NIP,
            COALESCE(k.Adres, '') || ', ' || COALESCE(k.KodPocztowy, '') || ' ' || COALESCE(k.Miejscowosc, ''), COALESCE(d.NumerObcy, '')
            FROM DokHandlowe d JOIN DefDokHandlowych df ON df.Symbol = d.Definicja JOIN Kontrahenci k ON k.Kod = d.Kontrahent
            WHERE d.ID = ?", idDokumentu).FirstOrDefault() ?? throw new EnovaException($"Nie znaleziono dokumentu o identyfikatorze {idDokumentu}");
        var linie = new List<string> { $"{n[0]} {n[1]}", $"Data wystawienia: {n[2]:yyyy-MM-dd}   Termin płatności: {n[3]} dni",
            $"Nabywca: {n[4]} {n[5]}", $"NIP: {n[6]}", $"Adres: {n[7]}", $"Numer obcy: {n[8]}", "",
            $"{"Lp",-3} {"Kod",-16} {"Nazwa",-24} {"Ilość",6} {"J.m.",-5} {"Cena",9} {"Rabat",6} {"Wartość",10}  VAT" };
        decimal netto = 0, vat = 0;
        foreach (var p in Wiersze(@"SELECT p.Lp, p.Towar, t.Nazwa, p.Ilosc, p.Jednostka, p.Cena, p.Rabat, p.StawkaVAT, s.Procent
            FROM PozycjeDokHan p JOIN Towary t ON t.Kod = p.Towar JOIN DefStawekVat s ON s.Kod = p.StawkaVAT WHERE p.Dokument = ? ORDER BY p.Lp", idDokumentu))
        {
            var wartosc = Math.Round(Convert.ToDecimal(p[3]) * Convert.ToDecimal(p[5]) * (100 - Convert.ToDecimal(p[6])) / 100, 2);
            netto += wartosc;
            vat += Math.Round(wartosc * Convert.ToDecimal(p[8]) / 100, 2);
            linie.Add($"{p[0],-3} {p[1],-16} {p[2],-24} {Convert.ToDecimal(p[3]),6:0.##} {p[4],-5} {K(p[5]),9} {K(p[6]),6} {K(wartosc),10}  {p[7]}");
        }
        linie.AddRange(["", $"Razem netto: {K(netto)}   VAT: {K(vat)}   Brutto: {K(netto + vat)}"]);
        try { Stubs.Pdf.Zapisz(plik, [linie]); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new EnovaException($"Nie można zapisać pliku '{plik}': {e.Message}"); }
    }

    static string K(object d) => Convert.ToDecimal(d).ToString("0.00", CultureInfo.InvariantCulture);

    // dodanie (id = 0) albo aktualizacja pól karty z wartością, jej cechy i dalszy zapis, w jednej transakcji
    int Karta(string tabela, object karta, int id, Dictionary<string, string> cechy, Action<int>? dalej = null) => WTransakcji(() =>
    {
        var pola = Pola(karta, []);
        if (id <= 0)
            id = Convert.ToInt32(Dodaj(tabela, karta, " RETURNING ID"));
        else if (Wykonaj($"UPDATE {tabela} SET {string.Join(", ", pola.Select(p => $"{p.Kolumna} = {p.Znacznik}"))} WHERE ID = ?",
            [.. pola.Select(p => p.Wartosc), id]) == 0)
            throw new EnovaException($"Nie znaleziono rekordu {id} w tabeli {tabela}");
        ZapiszCechy(tabela, id, cechy);
        dalej?.Invoke(id);
        return id;
    });

    void ZapiszCechy(string tabela, int id, Dictionary<string, string> cechy)
    {
        foreach (var (nazwa, wartosc) in cechy)
            Skalar("INSERT INTO Cechy VALUES (?, ?, ?, ?) ON CONFLICT (Tabela, Rekord, Nazwa) DO UPDATE SET Wartosc = EXCLUDED.Wartosc", tabela, id, nazwa, wartosc);
    }

    object? Dodaj(string tabela, object wiersz, string zwroc, params (string, object?)[] dodatkowe)
    {
        var pola = Pola(wiersz, dodatkowe);
        return Skalar($"INSERT INTO {tabela} ({string.Join(", ", pola.Select(p => p.Kolumna))}) VALUES ({string.Join(", ", pola.Select(p => p.Znacznik))}){zwroc}",
            pola.Select(p => p.Wartosc).ToArray());
    }

    // pola tekstowe i liczbowe z wartością (bez ID); liczby i daty przekazywane tekstem z rzutowaniem w SQL
    static (string Kolumna, string Znacznik, object Wartosc)[] Pola(object wiersz, (string, object?)[] dodatkowe) =>
        wiersz.GetType().GetFields().Where(f => f.Name != "ID" && (f.FieldType == typeof(string) || Nullable.GetUnderlyingType(f.FieldType) != null))
            .Select(f => (f.Name, f.GetValue(wiersz))).Concat(dodatkowe).Where(p => p.Item2 != null)
            .Select(p => p.Item2 switch
            {
                decimal d => (p.Item1, "CAST(? AS numeric)", (object)d.ToString(CultureInfo.InvariantCulture)),
                DateTime t => (p.Item1, "CAST(? AS date)", t.ToString("yyyy-MM-dd")),
                var v => (p.Item1, "?", v!),
            }).ToArray();

    T WTransakcji<T>(Func<T> zapis)
    {
        tr = db.BeginTransaction();
        try
        {
            var wynik = zapis();
            tr.Commit();
            return wynik;
        }
        catch (Exception e)
        {
            tr.Rollback();
            // błąd bazy firmy (reguła enova365): treść i szczegóły bez przedrostków sterownika
            if (e is OdbcException o)
                throw new EnovaException(string.Join(" - ", o.Errors[0].Message.Split(";\n")[0].Replace("ERROR: ", "").Replace("DETAIL: ", "").Split('\n')));
            throw;
        }
        finally { tr = null; }
    }

    OdbcCommand Polecenie(string sql, object?[] p)
    {
        var cmd = new OdbcCommand(sql, db, tr);
        foreach (var v in p)
            cmd.Parameters.Add(new OdbcParameter { Value = v ?? DBNull.Value });
        return cmd;
    }

    object? Skalar(string sql, params object?[] p)
    {
        using var cmd = Polecenie(sql, p);
        var v = cmd.ExecuteScalar();
        return v is DBNull ? null : v;
    }

    int Wykonaj(string sql, params object?[] p)
    {
        using var cmd = Polecenie(sql, p);
        return cmd.ExecuteNonQuery();
    }

    List<object?[]> Wiersze(string sql, params object?[] p)
    {
        using var cmd = Polecenie(sql, p);
        var t = new System.Data.DataTable();
        t.Load(cmd.ExecuteReader());
        return t.Rows.Cast<System.Data.DataRow>().Select(r => r.ItemArray).ToList();
    }
}
