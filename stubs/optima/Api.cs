// Stand-in interfejsu Comarch Optima (biblioteka OptimaAPI.dll w katalogu instalacyjnym Optimy; OptimaConnector
// wczytuje ją z Ekspkonf.Sciezka). Tylko to, co wywołuje OptimaConnector: logowanie operatora do firmy z modułami
// (klasycznie lub w subskrypcji), zapis karty kontrahenta i towaru (nowej lub zmiana), dokument RO/FS z pozycjami
// i płatnością, wydruk dokumentu do pliku PDF. Pracuje na bazie stand-in Optimy (PostgreSQL, stubs/optima/optima.sql)
// przez ODBC: firma o nazwie Firma to źródło danych ODBC (DSN) o tej nazwie. Błędy zgłasza wyjątkiem OptimaException.
using System.Data.Odbc;

namespace OptimaAPI
{
    public class OptimaException(string komunikat) : Exception(komunikat);

    /// <summary>Karta kontrahenta; Id = 0: nowa karta, Id > 0: zmiana karty (pola null pozostają bez zmian)</summary>
    public class Kontrahent
    {
        public int Id;
        public string Kod, Nazwa1, Nazwa2, Nazwa3, Ulica, NrDomu, NrLokalu, KodPocztowy, Miasto, Wojewodztwo, Kraj, NipKraj, Nip, Regon,
            Telefon1, Telefon2, Email, URL, Opis, Opiekun;
        public int? Finalny, PodatnikVat, Termin, FPlId, CentralaId;
    }

    /// <summary>Karta towaru (Typ: 1 = towar, 0 = usługa); Id jak w Kontrahent</summary>
    public class Towar
    {
        public int Id;
        public string Kod, Nazwa, JM, EAN, NumerKat, Opis;
        public decimal? Stawka;
        public int? Typ, Flaga, KatId, CenaDomyslna;
    }

    /// <summary>Dokument handlowy (Rodzaj: Sesja.FS lub Sesja.RO)</summary>
    public class Dokument
    {
        public int Id, Rodzaj, PodID;
        public int? OdbID, FPlId;
        public string NumerPelny, Waluta = "PLN";
        public decimal Kurs = 1;
        public DateTime DataDok = DateTime.Today, Termin = DateTime.Today;
        public bool PlatnoscWPLN;
        public List<Pozycja> Pozycje = [];
    }

    /// <summary>Pozycja dokumentu: Nazwa null = nazwa z karty towaru, Cena null = cena domyślna towaru, Rabat w %</summary>
    public class Pozycja
    {
        public int TwrId;
        public string Nazwa, Opis, JM;
        public decimal Ilosc, Rabat, Stawka;
        public decimal? Cena;
        public int Flaga;
    }

    public class Sesja
    {
        public const int FS = 302000, RO = 308000;
        public const string Wersja = "2026.1";

        readonly OdbcConnection db;
        OdbcTransaction transakcja;
        public int Id { get; }
        public string Serwer => db.DataSource;
        public string Baza => db.Database;

        Sesja(OdbcConnection db, string operatorKod, bool subskrypcja, string[] moduly)
        {
            this.db = db;
            Id = Convert.ToInt32(Sql("INSERT INTO cdn.Sesje (Ses_OpeKod, Ses_Subskrypcja, Ses_Moduly) VALUES (?, ?, ?) RETURNING Ses_SesID",
                operatorKod, subskrypcja ? 1 : 0, string.Join(",", moduly)).ExecuteScalar());
        }

        public static Sesja Zaloguj(string operatorKod, string haslo, string firma, bool subskrypcja, string[] moduly)
        {
            if (moduly.Length == 0) throw new OptimaException("Nie wybrano modułów do pracy");
            var db = new OdbcConnection(new OdbcConnectionStringBuilder { Dsn = firma }.ConnectionString);
            try { db.Open(); }
            catch (OdbcException) { throw new OptimaException($"Nie znaleziono firmy '{firma}'"); }
            using var cmd = new OdbcCommand("SELECT Ope_Haslo FROM cdn.Operatorzy WHERE Ope_Kod = ?", db);
            cmd.Parameters.Add(new OdbcParameter { Value = operatorKod ?? "" });
            if (cmd.ExecuteScalar() is not string h || h != (haslo ?? ""))
            {
                db.Dispose();
                throw new OptimaException($"Nieprawidłowy operator '{operatorKod}' lub hasło");
            }
            return new Sesja(db, operatorKod, subskrypcja, moduly);
        }

        public void Wyloguj()
        {
            Sql("UPDATE cdn.Sesje SET Ses_Koniec = now() WHERE Ses_SesID = ?", Id).ExecuteNonQuery();
            db.Dispose();
        }

        public void ZapiszKontrahenta(Kontrahent k)
        {
            Sprawdz(k.Id == 0 && string.IsNullOrWhiteSpace(k.Kod), "Nie podano kodu kontrahenta");
            Sprawdz(Istnieje("cdn.Kontrahenci WHERE Knt_Kod = ? AND Knt_KntId <> ?", k.Kod, k.Id), $"Kontrahent o kodzie '{k.Kod}' już istnieje");
            Sprawdz(k.Id > 0 && !Istnieje("cdn.Kontrahenci WHERE Knt_KntId = ?", k.Id), $"Nie znaleziono kontrahenta o id {k.Id}");
            Sprawdz(!string.IsNullOrEmpty(k.Opiekun) && !Istnieje("cdn.Operatorzy WHERE Ope_Kod = ?", k.Opiekun), $"Nie znaleziono operatora '{k.Opiekun}' (opiekun)");
            Sprawdz(k.CentralaId != null && !Istnieje("cdn.Kontrahenci WHERE Knt_KntId = ?", k.CentralaId), $"Nie znaleziono centrali o id {k.CentralaId}");
            k.Id = Zapisz("cdn.Kontrahenci", "Knt_", "Knt_KntId", k.Id, k);
        }

        public void ZapiszTowar(Towar t)
        {
            Sprawdz(t.Id == 0 && string.IsNullOrWhiteSpace(t.Kod), "Nie podano kodu towaru");
            Sprawdz(t.Id == 0 && string.IsNullOrWhiteSpace(t.JM), "Nie podano jednostki miary");
            Sprawdz(Istnieje("cdn.Towary WHERE Twr_Kod = ? AND Twr_TwrId <> ?", t.Kod, t.Id), $"Towar o kodzie '{t.Kod}' już istnieje");
            Sprawdz(t.Id > 0 && !Istnieje("cdn.Towary WHERE Twr_TwrId = ?", t.Id), $"Nie znaleziono towaru o id {t.Id}");
            Sprawdz(t.KatId != null && !Istnieje("cdn.Kategorie WHERE Kat_KatID = ?", t.KatId), $"Nie znaleziono kategorii o id {t.KatId}");
            Sprawdz(t.Stawka != null && !Istnieje("cdn.StawkiVat WHERE SVt_Stawka = ? AND SVt_Flaga = ?", t.Stawka, t.Flaga), $"Nieprawidłowa stawka VAT {t.Stawka}");
            t.Id = Zapisz("cdn.Towary", "Twr_", "Twr_TwrId", t.Id, t);
        }

        /// <summary>Nowy dokument z pozycjami: wartości pozycji, razem i płatność (w PLN, gdy PlatnoscWPLN)</summary>
        public void DodajDokument(Dokument d)
        {
            Sprawdz(d.Rodzaj != FS && d.Rodzaj != RO, $"Nieobsługiwany rodzaj dokumentu {d.Rodzaj}");
            Sprawdz(string.IsNullOrWhiteSpace(d.NumerPelny), "Nie podano numeru dokumentu");
            Sprawdz(Istnieje("cdn.TraNag WHERE TrN_Rodzaj = ? AND TrN_NumerPelny = ? AND TrN_Anulowany = 0", d.Rodzaj, d.NumerPelny), $"Dokument o numerze '{d.NumerPelny}' już istnieje");
            Sprawdz(!Istnieje("cdn.Kontrahenci WHERE Knt_KntId = ?", d.PodID), $"Nie znaleziono kontrahenta o id {d.PodID}");
            Sprawdz(d.OdbID != null && !Istnieje("cdn.Kontrahenci WHERE Knt_KntId = ?", d.OdbID), $"Nie znaleziono odbiorcy o id {d.OdbID}");
            Sprawdz(d.Pozycje.Count == 0, "Dokument nie ma pozycji");
            transakcja = db.BeginTransaction();
            try
            {
                d.Id = Convert.ToInt32(Sql(@"INSERT INTO cdn.TraNag (TrN_Rodzaj, TrN_NumerPelny, TrN_PodID, TrN_OdbID, TrN_DataDok, TrN_Termin, TrN_FPlId,
                    TrN_Waluta, TrN_Kurs) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?) RETURNING TrN_TrNID", d.Rodzaj, d.NumerPelny, d.PodID, d.OdbID, d.DataDok,
                    d.Termin, d.FPlId, d.Waluta, d.Kurs).ExecuteScalar());
                decimal netto = 0, vat = 0;
                foreach (var (p, lp) in d.Pozycje.Select((p, i) => (p, i + 1)))
                {
                    Sprawdz(p.Ilosc <= 0, $"Nieprawidłowa ilość w pozycji {lp}");
                    var twr = Wiersze(@"SELECT Twr_Kod, Twr_Nazwa, Twr_JM, COALESCE((SELECT TwC_Wartosc FROM cdn.TwrCeny WHERE TwC_TwrId = Twr_TwrId
                        AND TwC_Numer = COALESCE(Twr_CenaDomyslna, 1)), 0) FROM cdn.Towary WHERE Twr_TwrId = ?", p.TwrId).FirstOrDefault();
                    Sprawdz(twr == null, $"Nie znaleziono towaru o id {p.TwrId} (pozycja {lp})");
                    var cena0 = p.Cena ?? Convert.ToDecimal(twr[3]);
                    var cena = Math.Round(cena0 * (100 - p.Rabat) / 100, 2);
                    var wartosc = Math.Round(p.Ilosc * cena, 2);
                    netto += wartosc;
                    vat += p.Flaga == 2 ? Math.Round(wartosc * p.Stawka / 100, 2) : 0;
                    Sql("INSERT INTO cdn.TraElem VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", d.Id, lp, p.TwrId, twr[0], p.Nazwa ?? twr[1],
                        p.Opis, p.Ilosc, p.JM ?? twr[2], cena0, p.Rabat, cena, p.Stawka, p.Flaga, wartosc).ExecuteNonQuery();
                }
                Sql("UPDATE cdn.TraNag SET TrN_RazemNetto = ?, TrN_RazemVAT = ?, TrN_RazemBrutto = ? WHERE TrN_TrNID = ?", netto, vat, netto + vat, d.Id).ExecuteNonQuery();
                var wPLN = d.PlatnoscWPLN && d.Waluta != "PLN";
                Sql("INSERT INTO cdn.TraPlat VALUES (?, ?, ?, ?, ?)", d.Id, d.FPlId, d.Termin,
                    wPLN ? Math.Round((netto + vat) * d.Kurs, 2) : netto + vat, wPLN ? "PLN" : d.Waluta).ExecuteNonQuery();
                transakcja.Commit();
            }
            finally
            {
                transakcja.Dispose();
                transakcja = null;
            }
        }

        /// <summary>Wydruk dokumentu definicją idWydruku (dla dokumentów jej rodzaju) do pliku PDF</summary>
        public void Drukuj(int idWydruku, int idDokumentu, string plik)
        {
            var nazwa = Sql("SELECT Wyd_Nazwa FROM cdn.Wydruki WHERE Wyd_WydId = ?", idWydruku).ExecuteScalar() as string;
            Sprawdz(nazwa == null, $"Nie znaleziono definicji wydruku {idWydruku}");
            var naglowek = Wiersze(@"SELECT TrN_TrNID, TrN_NumerPelny, TrN_DataDok - DATE '1800-12-28', TrN_DataDok - DATE '1800-12-28', Knt_Kod,
                COALESCE(Knt_Nazwa1, ''), Knt_Nip, '', TrN_Termin - TrN_DataDok FROM cdn.TraNag JOIN cdn.Kontrahenci ON Knt_KntId = TrN_PodID
                JOIN cdn.Wydruki ON Wyd_Rodzaj = TrN_Rodzaj WHERE TrN_TrNID = ? AND Wyd_WydId = ?", idDokumentu, idWydruku).FirstOrDefault();
            Sprawdz(naglowek == null, $"Nie znaleziono dokumentu o id {idDokumentu} do wydruku '{nazwa}'");
            var pozycje = Wiersze(@"SELECT TrE_TwrKod, TrE_TwrNazwa, TrE_Ilosc, TrE_JM, TrE_Cena, CAST(TrE_Stawka AS int)
                FROM cdn.TraElem WHERE TrE_TrNId = ? ORDER BY TrE_Lp", idDokumentu);
            try { Stubs.Pdf.Zapisz(plik, [cdn_api.Wydruk.Faktura(nazwa, naglowek, pozycje)]); }
            catch (Exception E) when (E is IOException or UnauthorizedAccessException) { throw new OptimaException($"Nie można zapisać pliku '{plik}': {E.Message}"); }
        }

        static void Sprawdz(bool blad, string komunikat)
        {
            if (blad) throw new OptimaException(komunikat);
        }

        OdbcCommand Sql(string sql, params object?[] p)
        {
            var cmd = new OdbcCommand(sql, db, transakcja);
            foreach (var v in p)
                cmd.Parameters.Add(new OdbcParameter { Value = v ?? DBNull.Value });
            return cmd;
        }

        bool Istnieje(string from, params object?[] p) => Sql("SELECT COUNT(*) FROM " + from, p).ExecuteScalar() is var n && Convert.ToInt32(n) > 0;

        List<object[]> Wiersze(string sql, params object?[] p)
        {
            var dt = new System.Data.DataTable();
            new OdbcDataAdapter(Sql(sql, p)).Fill(dt);
            return dt.Rows.Cast<System.Data.DataRow>().Select(r => r.ItemArray).ToList();
        }

        // karta z pól klasy interfejsu: kolumna <prefiks><pole>; nowa karta bez pól null, zmiana tylko pól nie-null
        int Zapisz(string tabela, string prefiks, string kolumnaId, int id, object karta)
        {
            var pola = karta.GetType().GetFields().Where(f => f.Name != "Id" && f.GetValue(karta) != null)
                .Select(f => (Kolumna: prefiks + f.Name, Wartosc: f.GetValue(karta))).ToArray();
            var wartosci = pola.Select(i => i.Wartosc).ToList();
            if (id == 0)
                return Convert.ToInt32(Sql($"INSERT INTO {tabela} ({string.Join(", ", pola.Select(i => i.Kolumna))}) VALUES ({string.Join(", ", pola.Select(_ => "?"))}) RETURNING {kolumnaId}",
                    [.. wartosci]).ExecuteScalar());
            if (pola.Length > 0)
                Sql($"UPDATE {tabela} SET {string.Join(", ", pola.Select(i => i.Kolumna + " = ?"))} WHERE {kolumnaId} = ?", [.. wartosci, id]).ExecuteNonQuery();
            return id;
        }
    }
}

namespace cdn_api
{
    // Wydruk.cs (wspólny ze stand-inem cdn_api) zamienia daty z liczby dni Clarion (od 28.12.1800)
    static class cdn_api
    {
        internal static DateTime Data(int clarion) => new DateTime(1800, 12, 28).AddDays(clarion);
    }
}
