/*
 * Exports contractors, products and orders into Optima and prints invoices to PDF. Lookups query
 * CDN tables over the ODBC connection FKDB, while saves and printing go through the OptimaAPI
 * session opened by Login, whose assembly the resolve handler loads from Ekspkonf.Sciezka. The
 * impeksp map passed in by the caller is shared state: DodajKontrahenta adds head offices to it,
 * and DodajZamowienie reads contractor and product ids from it. Those records must therefore be
 * exported and recorded before their order. Zapisz turns save exceptions into log text, and
 * Disconnect logs out before closing ODBC.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalleVia;
using static ZalleVia.Utils;
using ZalleVia.DB;
using ZalleVia.Entities;

namespace OptimaConnectorLib
{
    /// <summary>
    /// Konektor Comarch Optima: odczyty przez ODBC z bazy firmy (DSN Konfimport.Serwer), zapisy i wydruki przez
    /// interfejs Optimy (OptimaAPI.dll z katalogu instalacyjnego Ekspkonf.Sciezka), sesja operatora Ekspkonf.Login w firmie Ekspkonf.Serwer
    /// </summary>
    public class OptimaConnector : FKConnector
    {
        /// <summary>
        /// Created by each Connect and cleared by Disconnect; every lookup needs it open.
        /// </summary>
        private OdbcDB FKDB;

        /// <summary>
        /// Null until Login succeeds, and null again after Wyloguj completes.
        /// </summary>
        private OptimaAPI.Sesja sesja;

        public override string SystemOut { get => "Optima"; }

        public OptimaConnector() : base()
        {
            // Registered before any OptimaAPI type is used, so the assembly can be loaded from the
            // installation folder when Login runs.
            AppDomain.CurrentDomain.AssemblyResolve += resolve;
        }

        public override bool Connect()
        {
            FKDB = new OdbcDB() { Name = Konfimport.Serwer, User = Konfimport.Login, Pass = Konfimport.Haslo, L = L };
            // Login runs only if ODBC connects. A failed login returns false and leaves the ODBC
            // connection open.
            return FKDB.Connect() && Login();
        }

        private System.Reflection.Assembly resolve(object? sender, ResolveEventArgs args)
        {
            string dllName = new System.Reflection.AssemblyName(args.Name).Name ?? "";
            // Only the exact simple name OptimaAPI is handled, with version and key parts dropped;
            // other names are left to the runtime.
            if (dllName != "OptimaAPI") return null;

            string plik = Path.Combine(Ekspkonf.Sciezka, dllName + ".dll");
            L?.Debug($"Wczytanie zestawu {dllName} z {plik} ...");
            if (File.Exists(plik)) return System.Reflection.Assembly.LoadFrom(plik);

            L?.Error($"Nie znaleziono pliku: '{plik}'!");
            return null;
        }

        private bool Login()
        {
            // subskrypcja: moduły z parametrów SUB_<moduł>=1, logowanie klasyczne: HA, HAP, KB, KBP
            bool subskrypcja = Ekspkonf.GetParam("LOGOWANIE_SUBSKRYPCJA", "") == "1";
            // Subscription mode collects modules from Dodatkowe entries SUB_<module>=1 with the
            // prefix cut off, so SUB_HA=1 and SUB_KB=0 give [HA]. Classic mode keeps those of the
            // four fixed codes whose parameter is "1".
            string[] moduly = subskrypcja
                ? StringList.ToDictionaryNL(Ekspkonf.Dodatkowe).Where(p => p.Key.StartsWith("SUB_") && p.Value == "1").Select(p => p.Key[4..]).ToArray()
                : new[] { "HA", "HAP", "KB", "KBP" }.Where(m => Ekspkonf.GetParam(m, "") == "1").ToArray();

            L?.Info($"Logowanie do {SystemOut} (próba podłączenia do bazy {Ekspkonf.Serwer}) ...");
            try
            {
                // The arguments go in the order login, password, then company. Exceptions from the
                // call are logged and reported as false.
                sesja = OptimaAPI.Sesja.Zaloguj(Ekspkonf.Login, Ekspkonf.Haslo, Ekspkonf.Serwer, subskrypcja, moduly);
                L?.Info("Zalogowano");
                L?.Debug($" - operator: {Ekspkonf.Login}, moduły: {string.Join(", ", moduly)}");
                L?.Debug($" - id sesji: {sesja.Id}");
                L?.Info("");
                return true;
            }
            catch (Exception E)
            {
                L?.Error($"Nie udało zalogować się do bazy '{Ekspkonf.Serwer}': {E.Message}");
                return false;
            }
        }

        public override void OnAfterConnect()
        {
            try
            {
                // Diagnostic only: any failure here, including a null session, is swallowed.
                L?.Debug($"Serwer: {sesja.Serwer}, baza: {sesja.Baza}, wersja interfejsu: {OptimaAPI.Sesja.Wersja}");
            }
            catch { }
        }

        public override void Disconnect()
        {
            L?.Info("");
            L?.Info("Rozłączanie z " + SystemOut + " ...");

            try
            {
                // Logout errors are only logged at debug level, so the ODBC connection is still
                // closed.
                Wyloguj();
            }
            catch (Exception E)
            {
                L?.Debug($"W czasie zamykania sesji wystąpił błąd: {E.Message}!");
            }

            FKDB?.Disconnect();
            FKDB = null;
        }

        private void Wyloguj()
        {
            if (sesja == null) return;
            L?.Debug($"Zamykanie sesji {sesja.Id} ...");
            sesja.Wyloguj();
            // Cleared only after Wyloguj returns, so later calls do nothing once logout has
            // succeeded.
            sesja = null;
        }

        // rekord Optimy: najpierw powiązany w IMPEKSP, potem o kodzie równym skrótowi z MilaFen
        private bool Znajdz(string tabela, string kolumnaId, string kolumnaKod, int[] powiazane, string skrot, out int id, out string kod)
        {
            // Linked ids are tried in order, and the first with a non-empty code wins; for [12,
            // 40] with 12 missing, id is 40. Table and column names come only from the fixed
            // strings in the callers.
            foreach (var i in powiazane)
            {
                kod = FKDB.GetScalar<string>($"SELECT {kolumnaKod} FROM CDN.{tabela} WHERE {kolumnaId} = ?", defValue: "", FKDB.P("ID", i));
                id = i;
                if (kod != "") return true;
            }
            // With no usable link, the record is found by a code equal to skrot. id is -1 and kod
            // empty when it is absent.
            id = FKDB.GetScalar<int>($"SELECT {kolumnaId} FROM CDN.{tabela} WHERE {kolumnaKod} = ?", defValue: -1, FKDB.P("KOD", skrot));
            kod = id > 0 ? skrot : "";
            return id > 0;
        }

        public bool IstniejeKontrahent(Kontrahent k, out int id, out string kod)
        {
            return Znajdz("Kontrahenci", "Knt_KntId", "Knt_Kod", k.Idout(Ekspkonf.Idsystemout, Ekspkonf.Wersjazrodla), k.Skrotnazwy, out id, out kod);
        }

        public bool IstniejeTowar(Towar t, out int id, out string kod)
        {
            return Znajdz("Towary", "Twr_TwrId", "Twr_Kod", t.Idout(Ekspkonf.Idsystemout, Ekspkonf.Wersjazrodla), t.Skrotnazwy, out id, out kod);
        }

        /// <summary>
        /// FS only when TYP_DOKUMENTU is exactly "FS"; any other value, including unset, gives RO.
        /// </summary>
        private int Rodzaj { get => Ekspkonf.GetParam("TYP_DOKUMENTU", "") == "FS" ? OptimaAPI.Sesja.FS : OptimaAPI.Sesja.RO; }

        /// <summary>
        /// With the default prefix, order number 123 becomes Z:123, which serves both for the
        /// lookup and for the new document.
        /// </summary>
        private string NumerPelny(Zamhead z) => Ekspkonf.GetParam("NUMER_PELNY_NUMERSTR_PREFIX", "Z:") + z.Numerstr;

        public bool IstniejeZamowienie(Zamhead z, out int id, out string kod)
        {
            kod = NumerPelny(z);
            // Only non-cancelled documents of the current Rodzaj count, and the result is -1 when
            // there are none.
            id = FKDB.GetScalar<int>("SELECT TrN_TrNID FROM CDN.TraNag WHERE TrN_Rodzaj = ? AND TrN_NumerPelny = ? AND TrN_Anulowany = 0", defValue: -1,
                FKDB.P("TrN_Rodzaj", Rodzaj), FKDB.P("TrN_NumerPelny", kod));
            return id > 0;
        }

        public int GetIdFaktury(string numer)
        {
            // Always searches FS documents, whatever TYP_DOKUMENTU says.
            return FKDB.GetScalar<int>("SELECT TrN_TrNID FROM CDN.TraNag WHERE TrN_Rodzaj = ? AND TrN_NumerPelny = ? AND TrN_Anulowany = 0", defValue: -1,
                FKDB.P("TrN_Rodzaj", OptimaAPI.Sesja.FS), FKDB.P("TrN_NumerPelny", numer));
        }

        // forma płatności Optimy o nazwie formy z MilaFen (przedpłata: PLAT_PRZEDPLATA)
        private int? FormaPlatnosci(int idformyplatnosci)
        {
            string nazwa = ZalleVia.Consts.FieldValues.IDFORMYPLATNOSCI.NAME(idformyplatnosci);
            // For id 8, a non-empty PLAT_PRZEDPLATA replaces the name taken from the constants.
            if (idformyplatnosci == 8 && Ekspkonf.GetParam("PLAT_PRZEDPLATA", "") != "") nazwa = Ekspkonf.GetParam("PLAT_PRZEDPLATA", "");
            // The name is lowercased before the comparison. An unknown form gives null, so no form
            // is passed.
            int id = FKDB.GetScalar<int>("SELECT FPl_FPlId FROM CDN.FormyPlatnosci WHERE FPl_Nazwa = ?", defValue: -1, FKDB.P("FPl_Nazwa", nazwa.ToLowerInvariant()));
            return id > 0 ? id : null;
        }

        private bool StawkaVAT(string? nazwa, out decimal stawka, out int flaga)
        {
            // Spaces are removed from the name, so "23 %" becomes "23%", and null becomes empty.
            // The return value tells whether a row was found, and callers refuse the export when
            // it is false.
            bool jest = FKDB.GetFirstRow("SELECT SVt_Stawka, SVt_Flaga FROM CDN.StawkiVat WHERE SVt_Nazwa = ?", out var row, FKDB.P("SVt_Nazwa", (nazwa ?? "").Replace(" ", "")));
            stawka = row.Get<decimal>("SVt_Stawka");
            flaga = row.Get<int>("SVt_Flaga");
            return jest;
        }

        private static bool Zapisz(Action zapis, string co, out string log)
        {
            // On success, log stays empty and callers write their own success message.
            log = "";
            try
            {
                zapis();
                return true;
            }
            catch (Exception E)
            {
                log = $"w czasie eksportu '{co}' wystąpił błąd: {E.Message}";
                return false;
            }
        }

        /// <summary>
        /// Positive values are returned; anything ToIntDef maps to 0 or below gives null, so the
        /// card field stays unset.
        /// </summary>
        private int? Numer(string parametr) => Ekspkonf.GetParam(parametr, "").ToIntDef(0) is var i && i > 0 ? i : null;

        /// <summary>
        /// Dodaje kontrahenta albo aktualizuje istniejącego (KONTRAHENT_AKTUALIZUJ_DANE, tylko opiekuna: AKTUALIZUJ_TYLKO_PROWADZACEGO);
        /// z DODAJ_DOSTAWCE także jego centralę (dodaną zwraca w impeksp)
        /// </summary>
        public bool DodajKontrahenta(Kontrahent kontrahent, out int exxid, out string exxkod, out string log, IDictionary<(int, int), (int, string)> impeksp)
        {
            exxid = -1;
            exxkod = "";
            log = "";

            bool istnieje = IstniejeKontrahent(kontrahent, out int id, out string kod);
            // An existing contractor is refused unless GetParamAny over the two update parameter
            // names yields "1".
            if (istnieje && Ekspkonf.GetParamAny("", "KONTRAHENT_AKTUALIZUJ_DANE", "AKTUALIZUJ_KONTRAHENTA") != "1")
            {
                log = $"kontrahent '{kontrahent.Skrotnazwy}' istnieje już w {SystemOut} ({kod}, {id}), a aktualizacja danych jest wyłączona";
                return false;
            }

            int? centrala = null;
            // The head office is handled only with DODAJ_DOSTAWCE=1, a loaded Centrala, and a head
            // office other than the contractor itself.
            if (Ekspkonf.GetParam("DODAJ_DOSTAWCE", "") == "1" && kontrahent.Centrala != null && kontrahent.Idcentrali != kontrahent.Id)
            {
                // impeksp acts as a cache keyed by module and source id. On a miss, the head
                // office is found in Optima or exported recursively, and a failure returns with
                // the nested log.
                if (!impeksp.TryGetValue((Module.Kontrahent, kontrahent.Idcentrali), out var c))
                {
                    if (!IstniejeKontrahent(kontrahent.Centrala, out c.Item1, out c.Item2)
                        && !DodajKontrahenta(kontrahent.Centrala, out c.Item1, out c.Item2, out log, impeksp))
                    {
                        return false;
                    }
                    // Stored so that later contractors sharing this head office, and later orders,
                    // reuse the id without another lookup.
                    impeksp[(Module.Kontrahent, kontrahent.Idcentrali)] = c;
                }
                centrala = c.Item1;
            }

            // With AKTUALIZUJ_TYLKO_PROWADZACEGO=1, an existing contractor gets a card carrying
            // only Id and Opiekun; otherwise the full card is built.
            var karta = istnieje && Ekspkonf.GetParam("AKTUALIZUJ_TYLKO_PROWADZACEGO", "") == "1"
                ? new OptimaAPI.Kontrahent { Id = id, Opiekun = kontrahent.Manager?.Exxlogin ?? "" }
                : Karta(kontrahent, istnieje ? id : 0, centrala);
            if (!Zapisz(() => sesja.ZapiszKontrahenta(karta), kontrahent.Skrotnazwy, out log)) return false;

            exxid = karta.Id;
            // The partial card has no Kod, so the code found by the lookup is returned instead.
            exxkod = karta.Kod ?? kod;
            // Replaces any log text left by a nested head-office export.
            log = $"{(istnieje ? "zaktualizowano" : "wyeksportowano")} '{kontrahent.Skrotnazwy}', id w {SystemOut}: {exxid}";
            return true;
        }

        private OptimaAPI.Kontrahent Karta(Kontrahent k, int id, int? centrala)
        {
            // nazwa is passed by ref to FetchWords twice, each call working on what the previous
            // one left. The remainder goes to Nazwa3, cut to 250 characters.
            string nazwa = k.Pelnanazwa;
            string nip = (k.Prostynip ?? "").Trim();
            // "DE123456789" gives NipKraj "DE" and Nip "123456789". PodatnikVat is 1 for any
            // non-empty NIP, and Finalny is 0 only when Firma is 1.
            bool prefiks = nip.Length > 2 && !Char.IsDigit(nip[0]);

            return new OptimaAPI.Kontrahent
            {
                Id = id,
                Kod = k.Skrotnazwy,
                Nazwa1 = ZalleVia.Utils.String.FetchWords(ref nazwa, 50),
                Nazwa2 = ZalleVia.Utils.String.FetchWords(ref nazwa, 50),
                Nazwa3 = nazwa.Left(250),
                Ulica = k.Adres,
                NrDomu = k.Adresdom,
                NrLokalu = k.Adresmieszkanie,
                KodPocztowy = k.Kodpocztowy,
                Miasto = k.Miasto?.Nazwa,
                Wojewodztwo = k.Wojewodztwo?.Nazwa,
                Kraj = k.Kraj?.Nazwa,
                NipKraj = prefiks ? nip.Left(2) : "",
                Nip = prefiks ? nip.Delete(0, 2).Trim() : nip,
                PodatnikVat = nip.Length > 0 ? 1 : 0,
                Finalny = k.Firma == 1 ? 0 : 1,
                Regon = k.Regon,
                Telefon1 = (k.Kierunek + " " + k.Telefon1).Trim(),
                Telefon2 = (k.Kierunek + " " + k.Telefon2).Trim(),
                Email = k.Email,
                URL = k.Www,
                Opis = k.Uwagi,
                Opiekun = k.Manager?.Exxlogin ?? "",
                Termin = k.Terminplatnosci >= 0 ? k.Terminplatnosci : null,
                FPlId = FormaPlatnosci(k.Idformyplatnosci),
                CentralaId = centrala,
            };
        }

        /// <summary>
        /// Dodaje towar albo aktualizuje istniejący (aplikacja wywołuje dla istniejącego tylko z TOWARY_AKTUALIZUJ_DANE=1)
        /// </summary>
        public bool DodajTowar(Towar towar, out int exxid, out string exxkod, out string log)
        {
            exxid = -1;
            exxkod = "";
            log = "";

            // The VAT rate is checked before any lookup or save, so an unknown rate ends the
            // export with nothing written.
            if (!StawkaVAT(towar.VAT?.Nazwa, out decimal stawka, out int flaga))
            {
                log = $"nieprawidłowa stawka VAT '{towar.VAT?.Nazwa}' dla towaru '{towar.Skrotnazwy}', załóż stawkę w {SystemOut} i ponów eksport!";
                return false;
            }

            bool istnieje = IstniejeTowar(towar, out int id, out _);
            // TOWAR_OPIS=1 sends an empty description, otherwise Modyfikator. KatId and
            // CenaDomyslna stay null unless their parameters hold positive numbers.
            var karta = new OptimaAPI.Towar
            {
                Id = istnieje ? id : 0,
                Kod = towar.Skrotnazwy,
                Nazwa = towar.Nazwa,
                JM = towar.Jednostka?.Nazwa,
                EAN = towar.Kod,
                NumerKat = towar.Kodtowaru,
                Opis = Ekspkonf.GetParam("TOWAR_OPIS", "") == "1" ? "" : towar.Modyfikator,
                Stawka = stawka,
                Flaga = flaga,
                // rodzaj MilaFen: 0 towar, 1 usługa; inny - TOWAR_TYP (1 = towar, 0 = usługa)
                Typ = towar.Idrodzaj switch { 0 => 1, 1 => 0, _ => Ekspkonf.GetParam("TOWAR_TYP", "").ToIntDef(1) },
                KatId = Numer("TOWAR_KATEGORIAID"),
                CenaDomyslna = Numer("TOWAR_CENADOMYSLNA"),
            };
            if (!Zapisz(() => sesja.ZapiszTowar(karta), towar.Skrotnazwy, out log)) return false;

            // Id and code are read from the card after the save.
            exxid = karta.Id;
            exxkod = karta.Kod;
            log = $"{(istnieje ? "zaktualizowano" : "wyeksportowano")} '{towar.Skrotnazwy}', id w {SystemOut}: {exxid}";
            return true;
        }

        /// <summary>
        /// Dokument RO (albo FS, gdy TYP_DOKUMENTU=FS) o numerze NUMER_PELNY_NUMERSTR_PREFIX + numer zamówienia; kontrahenci
        /// i towary zamówienia są już w Optimie, ich id podaje impeksp
        /// </summary>
        public bool DodajZamowienie(Zamhead z, out int exxid, out string exxkod, out string log, IDictionary<(int, int), (int, string)> impeksp)
        {
            exxid = -1;
            exxkod = "";
            log = "";

            // NIE_EKSPORTUJ_ODBIORCY=1 drops the recipient and GLOWNY_KONTRAHENT_JAKO_ODBIORCA=1
            // uses the main contractor. Otherwise the order's own recipient is used, which may be
            // null.
            var odbiorca = Ekspkonf.GetParam("NIE_EKSPORTUJ_ODBIORCY", "") == "1" ? null
                : Ekspkonf.GetParam("GLOWNY_KONTRAHENT_JAKO_ODBIORCA", "") == "1" ? z.Kontrahent : z.Odbiorca;
            // A missing currency counts as PLN.
            string waluta = z.Waluta?.Kod ?? "PLN";
            // dokument walutowy bez VAT (nie podlega), chyba że VAT_DLA_DOK_WAL=1
            bool bezVat = waluta != "PLN" && Ekspkonf.GetParam("VAT_DLA_DOK_WAL", "") != "1";

            // The impeksp indexer throws for a contractor not yet recorded, outside Zapisz, so the
            // exception reaches the caller. Kurs is Kursl / Kursm, so 4.30 / 1 gives 4.30, and it
            // is 1 when Kursm is 0. Termin adds a non-negative number of days to today.
            var dok = new OptimaAPI.Dokument
            {
                Rodzaj = Rodzaj,
                NumerPelny = NumerPelny(z),
                PodID = impeksp[(Module.Kontrahent, z.Kontrahent.Id)].Item1,
                OdbID = odbiorca == null ? null : impeksp[(Module.Kontrahent, odbiorca.Id)].Item1,
                Termin = DateTime.Today.AddDays(Math.Max(z.Terminplatnosci, 0)),
                FPlId = FormaPlatnosci(z.Idformyplatnosci),
                Waluta = waluta,
                Kurs = z.Kursm != 0 ? z.Kursl / z.Kursm : 1,
                PlatnoscWPLN = Ekspkonf.GetParam("PLAT_WAL_OD_PLN", "") == "1",
            };

            // Every position is validated before the save, so one bad VAT rate leaves nothing
            // written.
            foreach (Zamdetail p in z.Pozycje)
            {
                // For a no-VAT currency document, each position uses the "np" rate, but the error
                // message still names the position's own rate.
                if (!StawkaVAT(bezVat ? "np" : p.VAT?.Nazwa, out decimal stawka, out int flaga))
                {
                    log = $"nieprawidłowa stawka VAT '{p.VAT?.Nazwa}' w pozycji {p.Lp}, załóż stawkę w {SystemOut} i ponów eksport!";
                    return false;
                }
                // TwrId comes from impeksp and throws outside Zapisz for an unrecorded product.
                // Opis is the name for "1", empty for "2" and Modyfikator otherwise, Cena is null
                // with NIE_EKSPORTUJ_CEN=1, and a Rabatproc of 0.05 becomes -5.
                dok.Pozycje.Add(new OptimaAPI.Pozycja
                {
                    TwrId = impeksp[(Module.Towar, p.Towar.Id)].Item1,
                    Nazwa = Ekspkonf.GetParam("POZYCJA_NAZWA_ZAMOWIENIE", "") == "1" ? p.Nazwa : null,
                    Opis = Ekspkonf.GetParam("POZYCJA_OPIS_ZAMOWIENIE", "0") switch { "1" => p.Nazwa, "2" => "", _ => p.Modyfikator },
                    JM = p.Jednostka?.Nazwa,
                    Ilosc = p.Ilosc,
                    Cena = Ekspkonf.GetParam("NIE_EKSPORTUJ_CEN", "") == "1" ? null : p.Cenawal,
                    Rabat = -100m * p.Rabatproc,
                    Stawka = stawka,
                    Flaga = flaga,
                });
            }

            // Exceptions while adding the document become log text under the order number.
            if (!Zapisz(() => sesja.DodajDokument(dok), z.Numerstr, out log)) return false;

            exxid = dok.Id;
            exxkod = dok.NumerPelny;
            // The reported type follows the document's Rodzaj.
            L?.Info($"  - dodano dokument {(dok.Rodzaj == OptimaAPI.Sesja.FS ? "FS" : "RO")} '{exxkod}'");
            L?.Debug($"  - TrN_TrNID={exxid}");
            return true;
        }

        /// <summary>
        /// Wydruk faktury definicją EKSPORT_IDWYDRUK do pliku PDF w katalogu EKSPORT_KATALOG
        /// </summary>
        public bool PobierzFakture(Fakhead f, out string log)
        {
            // An empty EKSPORT_KATALOG leaves a bare file name, resolved against the current
            // directory.
            string plik = Path.Combine(Ekspkonf.GetParam("EKSPORT_KATALOG", ""), IO.ReplaceInvalidCharsInFilename(f.Numer_str, '_') + ".pdf");
            try
            {
                // File.Delete does not fail for a missing file but does fail for a missing
                // directory, which then ends up in log. An unset or invalid EKSPORT_IDWYDRUK gives
                // -1 as the print definition.
                File.Delete(plik);
                sesja.Drukuj(Ekspkonf.GetParam("EKSPORT_IDWYDRUK", "").ToIntDef(-1), f.IdOut(Konfimport.Typprogramu, Konfimport.Wersjazrodla), plik);
            }
            catch (Exception E)
            {
                log = $"w czasie pobierania pliku '{plik}' wystąpił błąd: {E.Message}";
                return false;
            }

            log = "fakturę " + f.Numer_str + " zapisano do pliku " + plik;
            return true;
        }
    }
}
