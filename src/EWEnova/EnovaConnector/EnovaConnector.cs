/*
 * Exports contractors, products and orders into enova365 and prints invoices to PDF, using two
 * channels. Lookups run as ODBC queries on FKDB, while writes and printing go through the Soneta
 * session opened by Login. The constructor's AssemblyResolve handler must be in place before Login
 * first touches Soneta.Sesja, because those assemblies are loaded from Ekspkonf.Sciezka. Each
 * Dodaj method first looks for an existing record by linked id or code, then builds a Soneta
 * object whose optional fields come from configuration through Wartosc and Cechy. It saves that
 * object inside Zapisz, which turns exceptions into log text, and Disconnect releases the session
 * before the ODBC connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ZalleVia;
using ZalleVia.DB;
using ZalleVia.Entities;
using static ZalleVia.Utils;

namespace EnovaConnectorLib
{
    /// <summary>
    /// Konektor enova365: odczyty przez ODBC z bazy firmy (alias Konfimport.Serwer), zapisy i wydruki przez interfejs enova365
    /// (Soneta.Start.dll z katalogu aplikacji Ekspkonf.Sciezka) po zalogowaniu do firmy Ekspkonf.Serwer jako Ekspkonf.Login
    /// </summary>
    public class EnovaConnector : FKConnector
    {
        /// <summary>
        /// Created anew by every Connect and set to null by Disconnect, so every lookup method
        /// needs a successful Connect first.
        /// </summary>
        private OdbcDB FKDB;

        private IDisposable sesja; // Soneta.Sesja: typ z Soneta.Start.dll użyty dopiero po wczytaniu zestawu

        /// <summary>
        /// Casting null gives null, so after Disconnect or a failed Login any call on Sesja throws.
        /// Inside Zapisz that exception only becomes log text.
        /// </summary>
        private Soneta.Sesja Sesja => (Soneta.Sesja)sesja;

        public override string SystemOut { get => "enova365"; }

        public EnovaConnector() : base()
        {
            // Registered per instance before any Soneta type is used, so the runtime can find the
            // Soneta.* assemblies outside the application folder when Login runs.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(resolve);
        }

        public override bool Connect()
        {
            FKDB = new OdbcDB() { Name = Konfimport.Serwer, User = Konfimport.Login, Pass = Konfimport.Haslo, L = L };
            // Short-circuit: Login runs only after the ODBC connection succeeds. A failed login
            // returns false and leaves the ODBC connection open.
            return FKDB.Connect() && Login();
        }

        private Assembly resolve(object? sender, ResolveEventArgs? args)
        {
            // Only the simple name is kept, so culture and key parts of the request are ignored.
            // For example, "Soneta.Abc, Culture=neutral" maps to Soneta.Abc.dll under
            // Ekspkonf.Sciezka.
            string dllName = new AssemblyName(args?.Name ?? "").Name ?? "";
            // Returning null leaves every non-Soneta name to the runtime's normal resolution.
            if (!dllName.StartsWith("Soneta."))
                return null;

            string plik = Path.Combine(Ekspkonf.Sciezka, dllName + ".dll");
            L?.Debug($"Wczytanie zestawu {dllName} z {plik} ...");
            if (File.Exists(plik))
                return Assembly.LoadFrom(plik);

            L?.Error($"Nie znaleziono pliku: '{plik}'!");
            return null;
        }

        private bool Login()
        {
            try
            {
                L?.Info($"Logowanie do {SystemOut} (firma {Ekspkonf.Serwer}, operator {Ekspkonf.Login}) ...");
                sesja = Soneta.Sesja.Zaloguj(Ekspkonf.Serwer, Ekspkonf.Login, Ekspkonf.Haslo);
                L?.Info("Zalogowano");
                L?.Info("");
                return true;
            }
            catch (Exception E)
            {
                L?.Error($"Nie udało zalogować się do firmy '{Ekspkonf.Serwer}' w {SystemOut}: {E.Message}");
                return false;
            }
        }

        public override void Disconnect()
        {
            L?.Info("");
            L?.Info("Rozłączanie z " + SystemOut + " ...");

            try
            {
                // Disposal errors are only logged at debug level and the field is cleared anyway,
                // so the ODBC disconnect below still runs.
                sesja?.Dispose();
            }
            catch (Exception E)
            {
                L?.Debug($"W czasie zamykania sesji {SystemOut} wystąpił błąd: {E.Message}!");
            }
            sesja = null;

            FKDB?.Disconnect();
            FKDB = null;
        }

        /// <summary>
        /// Query texts use positional ? markers, each bound to the one parameter passed by the Get
        /// and Istnieje methods. IdFaktury matches only documents in state Zatwierdzony.
        /// </summary>
        public string IdKontrahenta { get => "SELECT ID FROM Kontrahenci WHERE Kod = ?"; }

        public string KodKontrahenta { get => "SELECT Kod FROM Kontrahenci WHERE ID = ?"; }

        public string IdTowaru { get => "SELECT ID FROM Towary WHERE Kod = ?"; }

        public string KodTowaru { get => "SELECT Kod FROM Towary WHERE ID = ?"; }

        public string IdFaktury { get => "SELECT ID FROM DokHandlowe WHERE Stan = 'Zatwierdzony' AND NumerPelny = ?"; }

        /// <summary>
        /// These count queries serve as existence tests: a result above zero means the code exists.
        /// </summary>
        public string Jednostka { get => "SELECT COUNT(*) FROM Jednostki WHERE Kod = ?"; }

        public string StawkaVAT { get => "SELECT COUNT(*) FROM DefStawekVat WHERE Kod = ?"; }

        public string Magazyn { get => "SELECT COUNT(*) FROM Magazyny WHERE Symbol = ?"; }

        public string KodCN { get => "SELECT COUNT(*) FROM KodyCN WHERE Kod = ?"; }

        /// <summary>
        /// The Get methods return -1 when no row matches.
        /// </summary>
        public int GetIdKontrahenta(string kod) => FKDB.GetScalar<int>(IdKontrahenta, defValue: -1, FKDB.P("Kod", kod));

        public int GetIdTowaru(string kod) => FKDB.GetScalar<int>(IdTowaru, defValue: -1, FKDB.P("Kod", kod));

        public int GetIdFaktury(string numer) => FKDB.GetScalar<int>(IdFaktury, defValue: -1, FKDB.P("NumerPelny", numer));

        public bool IstniejeJednostkaMiary(string? nazwa) => FKDB.GetScalar<int>(Jednostka, defValue: 0, FKDB.P("Kod", nazwa)) > 0;

        public bool IstniejeStawkaVAT(string? nazwa) => FKDB.GetScalar<int>(StawkaVAT, defValue: 0, FKDB.P("Kod", nazwa)) > 0;

        public bool IstniejeMagazyn(string? symbol) => FKDB.GetScalar<int>(Magazyn, defValue: 0, FKDB.P("Symbol", symbol)) > 0;

        /// <summary>
        /// GetIdKontrahenta always runs, even when a linked id exists, because Istnieje chooses
        /// between the two afterwards.
        /// </summary>
        public bool IstniejeKontrahent(Kontrahent k, out int id, out string kod) =>
            Istnieje(k.Idout(Ekspkonf.Idsystemout, Konfimport.Wersjazrodla), GetIdKontrahenta(k.Skrotnazwy), KodKontrahenta, out id, out kod);

        public bool IstniejeTowar(Towar t, out int id, out string kod) =>
            Istnieje(t.Idout(Ekspkonf.Idsystemout, Konfimport.Wersjazrodla), GetIdTowaru(t.Skrotnazwy), KodTowaru, out id, out kod);

        // rekord powiązany w IMPEKSP, bez powiązania znaleziony po kodzie
        private bool Istnieje(int[] powiazania, int idWgKodu, string sqlKod, out int id, out string kod)
        {
            // Exactly one link wins; no links or several fall back to the id found by code. For
            // example, [57] gives 57, while [] or [57, 90] gives idWgKodu, possibly -1.
            id = powiazania.Length == 1 ? powiazania[0] : idWgKodu;
            kod = FKDB.GetScalar<string>(sqlKod, defValue: "", FKDB.P("ID", id));
            // The code is read back by id, so a link to a missing row or an id of -1 yields an
            // empty code and false, while id keeps that value.
            return kod.IsNotEmpty();
        }

        public bool DodajKontrahenta(Kontrahent kontrahent, out int exxid, out string exxkod, out string log)
        {
            exxkod = "";
            // Only the id is used here; a record that is not found is sent with ID 0.
            bool istnieje = IstniejeKontrahent(kontrahent, out int id, out _);
            string nip = kontrahent.Prostynip.Trim();
            // A NIP longer than two characters that starts with a non-digit is split into prefix
            // and number. "DE123456789" gives EuVAT "DE" and NIP "123456789", while "1234567890"
            // stays whole.
            bool unijny = nip.Length > 2 && !char.IsDigit(nip[0]);

            // WWW and Blokada are filled only when their parameter is exactly "1" and otherwise
            // stay null. Blokada is then 1 for an archived or deleted contractor and 0 otherwise,
            // and a negative payment term also becomes null.
            Soneta.Kontrahent knt = new Soneta.Kontrahent()
            {
                ID = istnieje ? id : 0,
                Kod = kontrahent.Skrotnazwy,
                Nazwa = kontrahent.Pelnanazwa,
                EuVAT = unijny ? nip.Left(2) : "",
                NIP = unijny ? nip.Delete(0, 2).Trim() : nip,
                Adres = ZalleVia.Utils.String.FormatAdres(kontrahent.Adres, kontrahent.Adresdom, kontrahent.Adresmieszkanie),
                KodPocztowy = kontrahent.Kodpocztowy,
                Miejscowosc = kontrahent.Miasto?.Nazwa,
                Kraj = kontrahent.Kraj?.Nazwa,
                Telefon = (kontrahent.Kierunek + " " + kontrahent.Telefon1).Trim(),
                Email = kontrahent.Email,
                WWW = Ekspkonf.GetParam("KONTRAHENT_EKSPORTUJ_WWW", "").Equals("1") ? kontrahent.Www : null,
                Uwagi = kontrahent.Uwagi,
                TerminPlatnosci = kontrahent.Terminplatnosci >= 0 ? kontrahent.Terminplatnosci : null,
                EFaktura = Wartosc(kontrahent, "KONTRAHENT_EFAKTURA"),
                PodatnikVAT = Wartosc(kontrahent, "KONTRAHENT_PODATNIK_VAT"),
                FormaPrawna = Wartosc(kontrahent, "KONTRAHENT_FORMA_PRAWNA"),
                VATLiczonyOd = Wartosc(kontrahent, "KONTRAHENT_VAT_LICZONY_OD"),
                RodzajVATSprzedazy = Wartosc(kontrahent, "KONTRAHENT_RODZAJ_VAT_DLA_SPRZEDAZY"),
                RodzajVATZakupu = Wartosc(kontrahent, "KONTRAHENT_RODZAJ_VAT_DLA_ZAKUPU"),
                Blokada = Ekspkonf.GetParam("KONTRAHENT_BLOKADA_ARC_LUB_USUNIETY", "").Equals("1") ? (kontrahent.Arc == 1 || kontrahent.Usuniety == 1 ? 1 : 0) : null,
                Cechy = Cechy(kontrahent, "KONTRAHENT"),
            };

            // On failure, exxid is -1 from Zapisz and exxkod stays empty.
            if (!Zapisz(kontrahent.Skrotnazwy, istnieje, () => Sesja.Zapisz(knt), out exxid, out log))
                return false;
            // The returned code is read from the object after the save.
            exxkod = knt.Kod;
            return true;
        }

        public bool DodajTowar(Towar towar, out int exxid, out string exxkod, out string log)
        {
            exxid = -1;
            exxkod = "";
            bool istnieje = IstniejeTowar(towar, out int id, out _);

            string? cn = Wartosc(towar, "TOWARY_CN");
            // cn is null when the parameter yields nothing, and dodajCN is true only for a code
            // that is absent from the KodyCN table.
            bool dodajCN = cn != null && FKDB.GetScalar<int>(KodCN, defValue: 0, FKDB.P("Kod", cn)) == 0;
            // Without TOWARY_CN_DODAWAJ=1, a missing CN code stops the export before anything is
            // saved, leaving exxid at -1.
            if (dodajCN && !Ekspkonf.GetParam("TOWARY_CN_DODAWAJ", "").Equals("1"))
            {
                log = $"kod CN '{cn}' towaru '{towar.Skrotnazwy}' nie istnieje w {SystemOut}, dodaj kod i ponów eksport!";
                return false;
            }

            // Idrodzaj 1 maps to Usluga, 2 to Produkt and any other value to Towar. Blokada takes
            // Arc only when TOWARY_BLOKADA_ARC is "1".
            Soneta.Towar twr = new Soneta.Towar()
            {
                ID = istnieje ? id : 0,
                Kod = towar.Skrotnazwy,
                Nazwa = towar.Nazwa,
                Typ = towar.Idrodzaj switch { 1 => "Usluga", 2 => "Produkt", _ => "Towar" },
                Jednostka = towar.Jednostka?.Nazwa,
                StawkaVAT = towar.VAT?.Nazwa,
                EAN = towar.Kod,
                Opis = Wartosc(towar, "TOWARY_OPIS"),
                KodCN = cn,
                KrajPochodzenia = Wartosc(towar, "TOWARY_KRAJ_POCHODZENIA"),
                Blokada = Ekspkonf.GetParam("TOWARY_BLOKADA_ARC", "").Equals("1") ? towar.Arc : null,
                Cechy = Cechy(towar, "TOWARY"),
            };

            // kompletacja produktu: składniki (wyeksportowane wcześniej) po kodzie w enova365
            if (towar.Idrodzaj == 2 && (!istnieje || Ekspkonf.GetParam("TOWARY_AKTUALIZUJ_KOMPLETACJE", "").Equals("1")))
            {
                twr.MagazynKompletacji = Wartosc(towar, "TOWARY_KOMPLETACJA_MAGAZYN");
                // Each component is looked up by linked id or code and sent by its enova365 code,
                // falling back to its own short name when it is not found. Each component costs
                // two ODBC queries.
                twr.Skladniki = towar.TowaryPowiazane.Select(tp => new Soneta.Skladnik()
                {
                    Towar = IstniejeTowar(tp.Towar, out _, out string kod) ? kod : tp.Towar.Skrotnazwy,
                    Ilosc = tp.Ilosc,
                }).ToList();
            }

            if (!Zapisz(towar.Skrotnazwy, istnieje, () =>
            {
                // Adding the CN code inside the closure puts it before the save of the product
                // that refers to it. It also lets Zapisz turn a failure into log text under the
                // product code.
                if (dodajCN) Sesja.DodajKodCN(cn);
                return Sesja.Zapisz(twr);
            }, out exxid, out log))
                return false;
            exxkod = twr.Kod;
            return true;
        }

        public bool DodajZamowienie(Zamhead z, out int exxid, out string exxkod, out string log)
        {
            exxkod = "";
            // An order is a purchase order when Idtypu is 2 or its category id is in the comma
            // list; with "3,7", category 7 qualifies. An empty parameter splits into one empty
            // entry and matches nothing.
            bool zamzakupu = (z.Idtypu == 2) || Ekspkonf.GetParam("ZAMHEAD_ZZ_IDKATEGORII", "").Split(',').Contains(z.Idkategorii.ToString());

            // Contractor and recipient are sent by their enova365 code when found, otherwise by
            // short name. TerminRealizacji in year 1900 or earlier is sent as null. Purchase
            // orders take Cenawaldok, sales orders Cenawal, and a Rabatproc of 0.05 becomes Rabat
            // -5.
            Soneta.Dokument dok = new Soneta.Dokument()
            {
                Definicja = zamzakupu ? Ekspkonf.GetParam("ZAMHEAD_ZZ_SYMBOL", "ZD") : Ekspkonf.GetParam("ZAMHEAD_ZS_SYMBOL", "ZO"),
                Kontrahent = IstniejeKontrahent(z.Kontrahent, out _, out string kodk) ? kodk : z.Kontrahent.Skrotnazwy,
                Odbiorca = z.Odbiorca == null ? null : IstniejeKontrahent(z.Odbiorca, out _, out string kodo) ? kodo : z.Odbiorca.Skrotnazwy,
                Magazyn = z.Magazyn?.Infostring,
                Pracownik = Wartosc(z, "ZAMHEAD_PRACOWNIK"),
                NumerObcy = z.Numerstr,
                Data = DateTime.Today,
                TerminRealizacji = z.Terminrealizacji.Year > 1900 ? z.Terminrealizacji : null,
                TerminPlatnosci = z.Terminplatnosci,
                Opis = Wartosc(z, "ZAMHEAD_OPIS_USER"),
                Waluta = z.Waluta?.Kod,
                Stan = Ekspkonf.GetParam("ZAMHEAD_BUFOR", "").Equals("1") ? "Bufor" : "Zatwierdzony",
                Cechy = Cechy(z, "ZAMHEAD"),
                Pozycje = z.Pozycje.Select(p => new Soneta.Pozycja()
                {
                    Towar = p.Towar.Skrotnazwy,
                    Opis = Wartosc(p, "ZAMHEAD_POZYCJA_OPIS", "MODYFIKATOR"),
                    Ilosc = p.Ilosc,
                    Jednostka = p.Jednostka?.Nazwa,
                    Cena = zamzakupu ? p.Cenawaldok : p.Cenawal,
                    Rabat = -100m * p.Rabatproc,
                    StawkaVAT = p.VAT?.Nazwa,
                }).ToList(),
            };

            // No existing order is looked up, so istnieje is false and the log always reports a
            // new export.
            if (!Zapisz(z.Numerstr, false, () => Sesja.Zapisz(dok), out exxid, out log))
                return false;
            // The full number is read from the document after the save.
            exxkod = dok.NumerPelny;
            L?.Info($"  - dodano zamówienie '{exxkod}'");
            return true;
        }

        public bool PobierzFakture(Fakhead f, out string log)
        {
            string katalog = Ekspkonf.GetParam("EKSPORT_KATALOG", "");
            // An empty or missing EKSPORT_KATALOG fails here, before the session is used.
            if (!Directory.Exists(katalog))
            {
                log = $"katalog eksportu dokumentów '{katalog}' nie istnieje!";
                return false;
            }

            string plik = Path.Combine(katalog, IO.ReplaceInvalidCharsInFilename(f.Numer_str, '_') + ".pdf");
            try
            {
                // An older file with the same name is removed so the printout replaces it. Errors
                // from deleting and from printing both end up in log.
                if (File.Exists(plik)) File.Delete(plik);
                // The document id passed to Drukuj comes from IdOut with the program type and
                // source version.
                Sesja.Drukuj(f.IdOut(Konfimport.Typprogramu, Konfimport.Wersjazrodla), plik);
                log = "fakturę " + f.Numer_str + " zapisano do pliku " + plik;
                return true;
            }
            catch (Exception E)
            {
                log = $"w czasie pobierania pliku '{plik}' wystąpił błąd: {E.Message}";
                return false;
            }
        }

        private bool Zapisz(string kod, bool istnieje, Func<int> zapis, out int exxid, out string log)
        {
            // exxid stays -1 unless the save delegate returns, and its return value becomes the
            // reported id.
            exxid = -1;
            try
            {
                exxid = zapis();
                log = $"{(istnieje ? "zaktualizowano" : "wyeksportowano")} '{kod}', id w {SystemOut}: {exxid}";
                return true;
            }
            catch (Exception E)
            {
                log = $"w czasie eksportu '{kod}' wystąpił błąd: {E.Message}";
                return false;
            }
        }

        /// <summary>
        /// Wartość parametru konfiguracji dla rekordu: pole dodatkowe USER... rekordu (wczytane z POLADODATKOWE),
        /// kolumna rekordu o tej nazwie albo sama wartość parametru; null, gdy pusta
        /// </summary>
        private string? Wartosc(DbEntity e, string parametr, string def = "")
        {
            // A parameter starting with "USER" reads that additional field's column for this
            // record. "Uwagi" returns the record's Uwagi property as text when the record has one,
            // and any other text, such as "ABC", is returned unchanged.
            string p = Ekspkonf.GetParam(parametr, def);
            string w = p.StartsWith("USER", StringComparison.OrdinalIgnoreCase) ? WartoscPola(e, PoleDodatkowe(e, p))
                : e.HasProperty(p) ? Convert.ToString(e[p]) : p;
            // Empty results become null, so unset parameters leave the Soneta field null rather
            // than empty.
            return w.IsNotEmpty() ? w : null;
        }

        /// <summary>
        /// Cechy rekordu w enova365 z pól dodatkowych <prefiks>_CECHY_MILAFEN_0..9: nazwa cechy = opis pola, wartość = wartość pola
        /// </summary>
        private Dictionary<string, string> Cechy(DbEntity e, string prefiks)
        {
            var cechy = new Dictionary<string, string>();
            // Slots 0 to 9 are each checked. Unknown or unset field names give no field and are
            // skipped, and when two fields share a description the later slot's value is kept.
            for (int i = 0; i < 10; i++)
            {
                DynamicField? pole = PoleDodatkowe(e, Ekspkonf.GetParam($"{prefiks}_CECHY_MILAFEN_{i}", ""));
                string wartosc = WartoscPola(e, pole);
                if (pole != null && wartosc.IsNotEmpty())
                    cechy[pole.Opis] = wartosc;
            }
            return cechy;
        }

        private DynamicField? PoleDodatkowe(DbEntity e, string nazwa) =>
            DynamicFields.Pola.TryGetValue(e.TableName, out var pola) ? pola.FirstOrDefault(p => p.Nazwa.Equals(nazwa, StringComparison.OrdinalIgnoreCase)) : null;

        private string WartoscPola(DbEntity e, DynamicField? pole) =>
            pole == null ? "" : DB.GetScalar<string>($"SELECT {pole.Nazwa} FROM {e.TableName} WHERE ID = @ID", "", DB.P("ID", e.Id));
    }
}
