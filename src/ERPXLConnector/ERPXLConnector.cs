/*
 * Connects to an external ERP through two channels: an ODBC database for lookups by code, acronym
 * or tax id, and a cdn_api session that creates contractors, goods, orders and invoices and prints
 * invoices to PDF. Connect opens the database first and then logs in, storing the session id that
 * the contractor, goods and order create calls need; Disconnect logs out and then closes the
 * database. The cdn_api assembly is loaded at run time by an AssemblyResolve handler that the
 * constructor registers, from the directory in the export configuration. Each Dodaj method maps a
 * domain entity onto a cdn_api info object and reports the new id and code through out parameters,
 * with a log line. API error codes are turned into text by OpisBledu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ZalleVia;
using static ZalleVia.Utils;
using ZalleVia.DB;
using ZalleVia.Entities;

namespace ERPXLConnectorLib
{
    public class ERPXLConnector : FKConnector
    {
		/// <summary>
		/// ODBC connection built in Connect from the import configuration. Every lookup query below
		/// runs through it, so Connect must have succeeded first; Disconnect sets it back to null.
		/// </summary>
		private OdbcDB FKDB;

		public override string SystemOut { get => "ERP XL"; }
		/// <summary>
		/// Written into the Wersja field of every cdn_api info object and used to build the
		/// expected assembly name, cdn_api20240.net, which matches the _20240 suffix of the info
		/// types used here.
		/// </summary>
		public int APIVersion { get => 20240; }

		/// <summary>
		/// Stays -1 until Login succeeds. The create calls pass it to the API, and Disconnect only
		/// logs out while it is positive.
		/// </summary>
		private int sessionId = -1;
		public int SessionId { get => sessionId; }

		public ERPXLConnector() : base() 
		{
			// Registered in the constructor so the handler is already in place when Login first
			// needs a cdn_api type and the runtime has to locate that assembly.
			AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(resolve);
		}


		public override bool Connect()
		{
			// The database credentials come from Konfimport, while Login uses the separate
			// Ekspkonf settings for the API operator and database.
			FKDB = new OdbcDB()
			{
				Name = Konfimport.Serwer,
				User = Konfimport.Login,
				Pass = Konfimport.Haslo,
				L = L,
			};

            try
			{
				// The API login is attempted only after the database opened; a false from either
				// step returns false without throwing.
				if (FKDB.Connect()) return Login();
				return false;
			}
			catch (Exception E)
			{
				L?.Error("ERPXLConnector.Connect: " + E.Message);
				// Rethrown after logging so the caller still sees the failure. Login catches its
				// own errors and reports them as false instead.
				throw;
			}
		}

		private System.Reflection.Assembly resolve(object? sender, ResolveEventArgs? args)
		{
			// Keeps only the simple name, without version or culture, so the comparison below can
			// match e.g. cdn_api20240.net exactly.
			string dllName = new System.Reflection.AssemblyName(args?.Name ?? "")?.Name ?? "";

			if (dllName.EndsWith(".resources"))
			{
				return null; // Wczytywanie zasobów DLL, nieistotne dla DLL, które sprawdzamy
			}

			this.L?.Debug("Wczytanie zestawu " + dllName + " ...");
			
			// Only the cdn_api assembly for APIVersion is served here. Any other name falls
			// through to the error log and a null result.
			if (dllName.Equals($"cdn_api{APIVersion}.net"))
            {
				try  
				{
					L?.Debug(" - ładowanie z " + IO.IncludeTrailingBackslash(Ekspkonf.Sciezka) + dllName + ".dll ...");
					// The file is expected at Ekspkonf.Sciezka plus the name plus .dll. A missing
					// file or a load error is logged and answered with null rather than an
					// exception thrown inside the resolve event.
					if (File.Exists(IO.IncludeTrailingBackslash(Ekspkonf.Sciezka) + dllName + ".dll")) 
					{
						System.Reflection.Assembly assembly = System.Reflection.Assembly.LoadFrom(IO.IncludeTrailingBackslash(Ekspkonf.Sciezka) + dllName + ".dll");
						L?.Debug(" - wczytywanie zakończono powodzeniem");
						return assembly;
					}
					
					L?.Error("Nie znaleziono pliku: '" + IO.IncludeTrailingBackslash(Ekspkonf.Sciezka) + dllName + ".dll'!");
					return null;
				}
				catch (Exception E) 
				{
					L?.Error($"Błąd w czasie wczytywania zestawu {dllName}: {E.Message}!");
					return null;
				}
			}

			L?.Error($"Błąd w czasie wczytywania zestawu " + dllName + "!");
            return null;
		}

		private bool Login()
		{
			try
			{
				L?.Info($"Logowanie do {SystemOut} (próba podłączenia do bazy {Ekspkonf.Serwer}) ...");

				cdn_api.XLLoginInfo_20240 Login = new cdn_api.XLLoginInfo_20240();

				Login.Wersja = APIVersion;
				Login.ProgramID = "ERPXLConnector";
                Login.Baza = Ekspkonf.Serwer;
                Login.OpeIdent = Ekspkonf.Login;
                Login.OpeHaslo = Ekspkonf.Haslo;
                Login.TrybWsadowy = 1;
                Login.Winieta = -1;
                Login.PlikLog = "";
                Login.UtworzWlasnaSesje = 1;

                // Reset before the call so that a failed login cannot leave behind an id from an
                // earlier session.
                sessionId = -1;

				int XLErr = cdn_api.cdn_api.XLLogin(Login, ref sessionId);

				// Both conditions are required: a zero return code with a non-positive session id
				// still counts as a failed login.
				if (XLErr == 0 && SessionId > 0)
				{
                    L?.Info("Zalogowano");
					L?.Debug(" - baza " + SystemOut + ": " + Ekspkonf.Serwer);
					L?.Debug(" - operator: " + Ekspkonf.Login);
					L?.Debug($" - id sesji: {sessionId}");
					L?.Info("");
					return true;
				}
				
				// Function number 0 makes OpisBledu answer from its local table of login codes
				// instead of calling XLOpisBledu.
				L?.Error($"Nie udało zalogować się do bazy '{Ekspkonf.Serwer}' ({XLErr}): {OpisBledu(0, XLErr)}");
				return false;
			}
			catch (Exception E)
			{
				L?.Error("W czasie logowania do systemu " + SystemOut + " wystąpił błąd: " + E.Message);
				return false;
			}
		}

		public override void OnAfterConnect()
		{
			// Fetches connection details and the API version only for debug logging. Every
			// exception is swallowed, so these diagnostics never stop a connection.
			try
			{
				cdn_api.XLPolaczenieInfo_20240 dane = new cdn_api.XLPolaczenieInfo_20240();

				dane.Wersja = APIVersion;

				cdn_api.cdn_api.XLPolaczenie(dane);

				L?.Debug("Serwer MSSQL: " + dane.Serwer);
				L?.Debug("Baza MSSQL: " + dane.Baza);

				int API = 0;

				cdn_api.cdn_api.XLSprawdzWersje(ref API);

                L?.Debug($"API: {API}");
			}
			catch { }
		}

		public override void Disconnect()
		{
			L?.Info("");
			L?.Info("Rozłączanie z " + SystemOut + " ...");

			// Logout is attempted only for a positive id, i.e. after Login succeeded.
			if (sessionId > 0)
			{
				try
				{
					L?.Debug("Zamykanie sesji " + SystemOut + " ...");
					cdn_api.cdn_api.XLLogout(sessionId);
				}
				catch (Exception E)
				{
					L?.Debug($"W czasie zamykania sesji {SessionId} wystąpił błąd: {E.Message}!");
				}
			}

			// Each shutdown step has its own try block, so a failed logout still lets the database
			// connection close.
			if (FKDB != null)
			{
				try
				{
					L?.Debug("Rozłączanie z bazą danych ...");
					FKDB.Disconnect();
				}
				catch (System.Exception E)
				{
					L?.Debug($"W czasie rozłączania z bazą danych {FKDB.DbName} wystąpił błąd: {E.Message}!");
				}
			}

			FKDB = null;
		}

		/// <summary>
		/// Turns a cdn_api error code into text. For function number 0, which Login uses, the local
		/// table of XLLogin codes applies. Any other function number is passed with the code to
		/// XLOpisBledu. Callers pass the number that belongs to the API call that failed.
		/// </summary>
		private string OpisBledu(int xlFuncNumber, int errCode)
		{
			if (xlFuncNumber == 0)
			{
				switch (errCode)
				{
					case -8:
						return "Nie podano nazwy bazy lub baza nie jest zarejestrowana na koncie użytkownika Windows (w trybie usługi sprawdź ustawienia logowania)";

					case -7:
						return "Baza niezarejestrowana w systemie (w trybie usługi sprawdź ustawienia logowania)";

					case -6:
						return "Nie podano hasła lub brak operatora";

					case -5:
						return "Nieprawidłowe hasło";

					case -4:
						return "Konto operatora zablokowane";

					case -3:
						return "Nie podano nazwy programu (pole ProgramID)";

					case -2:
						return "Błąd otwarcia pliku tekstowego, do którego mają być zapisywane komunikaty. Nie znaleziono ścieżki lub nazwa pliku jest nieprawidłowa.";

					case -1:
						return "Podano niepoprawną wersję API";

					case 1:
						return "Inicjalizacja nie powiodła się";

					case 2:
						return "Program jest już uruchomiony na tym komputerze, podany operator jest zalogowany";

					case 3:
						return "Operator jest już zalogowany i nie posiada uprawnień do wielokrotnego logowania";

					case 5:
						return "Operator jest już zalogowany, nie posiada uprawnień do wielokrotnego logowania, odmówiono zamknięcia istniejącej sesji";

					case 61:
						return "Błąd zakładania nowej sesj";

					default:
						return "Nieznany błąd funkcji XLLogin (" + errCode.ToString() + ")";
				}
			}
			
            try
            {
                cdn_api.XLKomunikatInfo_20240 info = new cdn_api.XLKomunikatInfo_20240();

                info.Wersja = APIVersion;
                info.Blad = errCode;
                info.Funkcja = xlFuncNumber;

                int XLErr = cdn_api.cdn_api.XLOpisBledu(info);

                // The result is the description, an optional warning marker, then XLOpisBledu's
                // own return code in braces. For text X, Ostrzezenie 1 and a return of 0 it reads
                // "X (ostrzeżenie){0}".
                return $"{info.OpisBledu}{(info.Ostrzezenie == 1 ? " (ostrzeżenie)" : "")}{{{XLErr.ToString()}}}";
            }
            catch (Exception E) { return $"W czasie pobierania opisu błędu o numerze {errCode} ald funkcji {xlFuncNumber} wystąpił błąd: {E.Message}"; }
		}
		
		/// <summary>
		/// Lookup statements with one ? placeholder each. The value is supplied by the FKDB.P
		/// argument of the GetScalar calls further down.
		/// </summary>
		public string IdKontrahenta { get => "SELECT Knt_GIDNumer " +
											 "FROM CDN.KntKarty " +
											 "WHERE Knt_Akronim = ?"; }

		public string IdKontrahentaNip { get => "SELECT Knt_GIDNumer " +
												"FROM CDN.KntKarty " +
												"WHERE Knt_Nip = ?"; }

		public string AkronimKontrahenta { get => "SELECT Knt_Akronim " +
												  "FROM CDN.KntKarty " +
                                                  "WHERE Knt_GIDNumer = ?"; }

        public string IdTowaru { get => "SELECT Twr_GIDNumer " +
										"FROM CDN.TwrKarty " +
										"WHERE Twr_Kod = ?"; }

        public string KodTowaru { get => "SELECT Twr_Kod " +
										 "FROM CDN.TwrKarty " +
										 "WHERE Twr_GIDNumer = ?"; }

		public string IdJednostki { get => "SELECT Naz_GIDLp " +
										   "FROM CDN.Nazwy " +
										   "WHERE Naz_GIDTyp = 144 AND Naz_Nazwa = ?";}

		public string KonWartosc { get => "SELECT Kon_Wartosc FROM CDN.Konfig WHERE Kon_Numer = ?"; }

		public string KPCKod { get => "SELECT KPC_Kod " +
									  "FROM CDN.KrajeCelne " +
									  "WHERE KPC_NazwaPL = ?"; }

		public string OsoAkronim { get => "SELECT Oso_Akronim " +
										  "FROM CDN.OpeKarty " +
										  "LEFT JOIN CDN.OsoKarty ON OsoKarty.Oso_GIDNumer = OpeKarty.Ope_PrcNumer " +
										  "WHERE Ope_Ident = ?"; }

		/// <summary>
		/// Left-trims Kon_Wartosc and matches it by LIKE against a name to which callers append %,
		/// so it works as a prefix match. Ordering by Kon_Lp puts the lowest matching position
		/// first.
		/// </summary>
		public string FormaPl { get => "SELECT Kon_Lp " +
                                       "FROM CDN.Konfig " +
                                       "WHERE Kon_Numer = 736 AND LTRIM(Kon_Wartosc) LIKE ? " +
                                       "ORDER BY Kon_Lp"; }

		/// <summary>
		/// Reads the text CDN.NazwaObiektu returns for the order header. DodajZamowienie stores it
		/// in exxkod and logs it.
		/// </summary>
		public string NumerZam { get => "SELECT CDN.NazwaObiektu(ZaN_GIDTyp, ZaN_GIDNumer, 0, 2) FROM CDN.ZamNag WHERE ZaN_GIDNumer = ?"; }

		public string NumerFak { get => "SELECT CDN.NazwaObiektu(TrN_GIDTyp, TrN_GIDNumer, 0, 2) FROM CDN.TraNag WHERE TrN_GIDNumer = ?"; }

		public bool IstniejeKontrahent(string aKnt_Akronim)
		{
			// GetIdKontrahenta returns -1 when no row matches, so any positive id means the
			// contractor exists.
			return GetIdKontrahenta(aKnt_Akronim) > 0;
		}

        public bool IstniejeTowar(string aTwr_Kod)
        {
            return GetIdTowaru(aTwr_Kod) > 0;
        }

        public bool IstniejeJednostkaMiary(string aNaz_Nazwa)
		{
			// Defaults to 0 when nothing matches, so the > 0 test is false for an unknown unit
			// name.
			return FKDB.GetScalar<int>(IdJednostki, defValue: 0, FKDB.P("Naz_Nazwa", aNaz_Nazwa)) > 0;
		}
		
        public int GetIdKontrahenta(string aKnt_Akronim)
        {
			// Cut to 20 characters, the same limit DodajKontrahenta applies to Akronim, so a
			// longer name still finds the record that was created from it.
			return FKDB.GetScalar<int>(IdKontrahenta, defValue: -1, FKDB.P("Knt_Akronim", aKnt_Akronim.Left(20)));
		}

        public string GetAkronimKontrahenta(int aKnt_GIDNumer)
        {
			return FKDB.GetScalar<string>(AkronimKontrahenta, defValue: "", FKDB.P("Knt_GIDNumer", aKnt_GIDNumer));
		}
        
		public int GetIdTowaru(string aTwr_Kod)
        {
            return FKDB.GetScalar<int>(IdTowaru, defValue: -1, FKDB.P("Twr_Kod", aTwr_Kod));
        }

        public string GetKodTowaru(int aTwr_GIDNumer)
        {
            return FKDB.GetScalar<string>(KodTowaru, defValue: "", FKDB.P("Twr_GIDNumer", aTwr_GIDNumer));
        }

        public bool WlaczonaBlokadaNIP()
        {
			// True only when configuration entry 9962 holds exactly "2". A missing entry yields ""
			// and therefore false.
			return FKDB.GetScalar<string>(KonWartosc, defValue: "", FKDB.P("Kon_Numer", 9962)).Equals("2");
        }

		public int GetIdKontrahentaWgNIP(string nip)
		{
			return FKDB.GetScalar<int>(IdKontrahentaNip, defValue: -1, FKDB.P("Knt_NIP", nip));
		}

		public int GetIdFaktury(string aTrN_DokumentObcy)
		{
			// IdFaktury matches only headers with TrN_Stan below 6. The result is -1 when none is
			// found.
			return FKDB.GetScalar<int>(IdFaktury, defValue: -1, FKDB.P("TrN_DokumentObcy", aTrN_DokumentObcy));
		}
		
		/// <summary>
		/// Maps a Kontrahent onto an XLKontrahentInfo and creates it in the session. On success
		/// exxid and exxkod take the GIDNumer and Akronim found in the info object after the call.
		/// On failure they stay -1 and "", and log carries the API error text.
		/// </summary>
		public bool DodajKontrahenta(Kontrahent kontrahent, out int exxid, out string exxkod, out string log)
		{
			exxid = -1;
			exxkod = "";
			log = "";

			cdn_api.XLKontrahentInfo_20240 podmiot = new cdn_api.XLKontrahentInfo_20240()
			{
				Wersja = APIVersion,
                Akronim = kontrahent.Skrotnazwy.Left(20),
            };

			// The full name is spread over Nazwa1, Nazwa2 and Nazwa3. The same string goes by
			// reference to each FetchWords call, with limits of 50, 50 and 250 characters.
			string wordsStack = kontrahent.Pelnanazwa;
			
			podmiot.Nazwa1 = ZalleVia.Utils.String.FetchWords(ref wordsStack, 50);
            podmiot.Nazwa2 = ZalleVia.Utils.String.FetchWords(ref wordsStack, 50);
            podmiot.Nazwa3 = ZalleVia.Utils.String.FetchWords(ref wordsStack, 250);

			// The combined street address fills Ulica through FetchWords with a limit of 30. What
			// remains in adr, cut to 30 characters, goes to Adres.
			string adr = ZalleVia.Utils.String.FormatAdres(kontrahent.Adres, kontrahent.Adresdom, kontrahent.Adresmieszkanie);
			podmiot.Ulica = ZalleVia.Utils.String.FetchWords(ref adr, 30);
			podmiot.Adres = adr.Left(30);
			podmiot.KodP = kontrahent.Kodpocztowy;			
			podmiot.Miasto = kontrahent.Miasto?.Nazwa.Left(30);
			podmiot.Wojewodztwo = kontrahent.Wojewodztwo?.Nazwa.Left(30).ToLower();
			// The country code is found by matching KPC_NazwaPL in CDN.KrajeCelne. A blank country
			// name leaves Kraj unset, and no match sets it to "".
			if (!string.IsNullOrWhiteSpace(kontrahent.Kraj?.Nazwa)) podmiot.Kraj = FKDB.GetScalar<string>(KPCKod, defValue: "", FKDB.P("KPC_NazwaPL", kontrahent.Kraj?.Nazwa));

			// A tax id starting with a digit gets prefix PL, ExpoKraj 1 and PlatnikVat 1.
			// Otherwise the first two characters become the prefix with ExpoKraj 2, so
			// "DE123456789" yields DE and "123456789". Ids of two characters or fewer only set
			// PlatnikVat to 0.
			string nip = kontrahent.Prostynip.Trim();
			if (nip.Length > 2)
			{
				if (Char.IsDigit(nip[0]))
				{
					podmiot.NipPrefiks = "PL";
                    podmiot.ExpoKraj = 1;
                    podmiot.PlatnikVat = 1;
                }
				else
				{
					podmiot.NipPrefiks = nip.Left(2);
					podmiot.ExpoKraj = 2;
					nip = nip.Delete(0, 2).Trim();
				}

				podmiot.NipE = nip;
			}
			else podmiot.PlatnikVat = 0;

			// Firma equal to 1 gives status 1; any other value gives 2.
			if (kontrahent.Firma == 1) podmiot.Status = 1; else podmiot.Status = 2;

			podmiot.Regon = kontrahent.Regon;
			
			// The dialling prefix is joined with a space and trimmed: Kierunek "+48" with "123
			// 456" gives "+48 123 456". An empty Kierunek leaves only the number.
			if (!string.IsNullOrWhiteSpace(kontrahent.Telefon1)) podmiot.Telefon1 = (kontrahent.Kierunek + " " + kontrahent.Telefon1).Trim();
			if (!string.IsNullOrWhiteSpace(kontrahent.Telefon2)) podmiot.Telefon2 = (kontrahent.Kierunek + " " + kontrahent.Telefon2).Trim();
			if (!string.IsNullOrWhiteSpace(kontrahent.Fax)) podmiot.Fax = (kontrahent.Kierunek + " " + kontrahent.Fax).Trim();
			podmiot.Telex = kontrahent.Telefonkomorkowy;
			podmiot.EMail = kontrahent.Email;
			podmiot.URL = kontrahent.Www;
			podmiot.Opis = kontrahent.Uwagi;

			// The manager's operator login is mapped to an Oso_Akronim through CDN.OpeKarty and
			// CDN.OsoKarty. A null Manager or no match gives "".
			string akronim = FKDB.GetScalar<string>(OsoAkronim, defValue: "", FKDB.P("Ope_Ident", kontrahent.Manager?.Exxlogin));
            podmiot.OpiekunCzasStr = akronim;

            // Each price group reads its own Konfimport parameter, which becomes 0 when missing or
            // not numeric. A Grupacenowa outside 0 to 5 leaves Cena unset.
            switch (kontrahent.Grupacenowa)
            {
                case 0: // Detal
                    podmiot.Cena = Konfimport.GetParam("C_CENY_IMPORT_DETAL", "0").ToIntDef(0);
                    break;
                case 1: // CenaA
                    podmiot.Cena = Konfimport.GetParam("C_CENY_IMPORT_A", "0").ToIntDef(0);
                    break;
                case 2: // CenaB
                    podmiot.Cena = Konfimport.GetParam("C_CENY_IMPORT_B", "0").ToIntDef(0);
                    break;
                case 3: // CenaC
                    podmiot.Cena = Konfimport.GetParam("C_CENY_IMPORT_C", "0").ToIntDef(0);
                    break;
                case 4: // CenaD
                    podmiot.Cena = Konfimport.GetParam("C_CENY_IMPORT_D", "0").ToIntDef(0);
                    break;
                case 5: // ZakupCen
                    podmiot.Cena = Konfimport.GetParam("C_CENY_IMPORT_ZAKUP", "0").ToIntDef(0);
                    break;
            }

			// A negative Terminplatnosci leaves the field at its API default.
			if (kontrahent.Terminplatnosci >= 0) podmiot.TerminPlSpr = kontrahent.Terminplatnosci;

			// The sign is flipped and two decimals are kept: Rabatproc 5 gives -5.00, with the
			// decimal separator of the current culture.
			podmiot.Rabat = (-1.0m * kontrahent.Rabatproc).ToString("0.00");

			// The payment-form id is found by name prefix and used for both sales and purchases.
			// An empty name leaves both fields unset.
			string idfp = ZalleVia.Consts.FieldValues.IDFORMYPLATNOSCI.NAME(kontrahent.Idformyplatnosci);
			if (!string.IsNullOrEmpty(idfp))
			{
				podmiot.FormaPl = FKDB.GetScalar<int>(FormaPl, defValue: 0, FKDB.P("Kon_Wartosc", idfp + "%"));
				podmiot.FormaPlZak = podmiot.FormaPl;
			}

			// KONTRAHENT_GRUPASCIEZKA holds either a literal group path or the word PODGRUPA,
			// which takes the subgroup name instead. Backslashes become \| unless the path already
			// contains \|, so Klienci\Hurt becomes Klienci\|Hurt.
			string sciezka = Ekspkonf.GetParam("KONTRAHENT_GRUPASCIEZKA", "");
			if (!string.IsNullOrWhiteSpace(sciezka))
			{
				if (sciezka.Equals("PODGRUPA", StringComparison.OrdinalIgnoreCase)) sciezka = kontrahent.Podgrupa?.Nazwa;
				if (!string.IsNullOrEmpty(sciezka))
				{
					if (!sciezka.Contains(@"\|")) sciezka = sciezka.Replace(@"\", @"\|");
					podmiot.GrupaSciezka = sciezka;
				}
			}

			// Only these three exact, case-sensitive names set Typ. Any other type name leaves it
			// unset.
			string? typ = kontrahent.Typkontrahenta?.Nazwa;
		   	if (!string.IsNullOrEmpty(typ))
			{
		   		if (typ.Equals("DOSTAWCA")) podmiot.Typ = 8;
		   		if (typ.Equals("ODBIORCA")) podmiot.Typ = 16;
		   		if (typ.Equals("ODBIORCA/DOSTAWCA")) podmiot.Typ = 24;
		   	}

			podmiot.NieSprPodobnych = 1;
			
			// After a zero return the id and acronym are read back from podmiot rather than from
			// the ref argument.
			int XLErr = cdn_api.cdn_api.XLNowyKontrahent(SessionId, ref exxid, podmiot);
			if (XLErr == 0)
			{
				exxid = podmiot.GIDNumer;
				exxkod = podmiot.Akronim;
				log = $"wyeksportowano '{kontrahent.Skrotnazwy}', id w ERP XL: {exxid}";
				return true;
			}

			log = $"w czasie eksportu '{kontrahent.Skrotnazwy}' wystąpił błąd ({XLErr}): {OpisBledu(12, XLErr)}";
			return false;
		}
		
		/// <summary>
		/// Maps a Towar onto an XLTowarInfo and creates it in the session, with the same
		/// out-parameter and log rules as DodajKontrahenta. On success exxkod is the Kod found in
		/// the info object after the call.
		/// </summary>
		public bool DodajTowar(Towar towar, out int exxid, out string exxkod, out string log)
		{
			exxid = -1;
			exxkod = "";
			log = "";
			
			cdn_api.XLTowarInfo_20240 tow = new cdn_api.XLTowarInfo_20240()
			{
				Wersja = APIVersion,
				Kod = towar.Skrotnazwy,
				Nazwa = towar.Nazwa,
				SWW = towar.Sww.Left(20),
				EAN = towar.Kod.Left(40),
				Jm = towar.Jednostka?.Nazwa,
				Opis = towar.Modyfikator,
			};
			
			// The row from the VAT query is copied into both the sales and the purchase fields.
			// Flaga becomes 1 when it is not a number, and no matching row leaves all six fields
			// unset.
			if (towar.VAT != null)
			{
				IDictionary<string, object>? row;
				if (FKDB.GetFirstRow(VAT(towar.VAT?.Nazwa), out row))
				{
					tow.StawkaPodSpr = row.Get<string>("Stawka");
					tow.GrupaPodSpr = row.Get<string>("Grupa");
                    tow.FlagaVatSpr = row.Get<string>("Flaga").ToIntDef(1);
                    tow.StawkaPod = row.Get<string>("Stawka");
                    tow.GrupaPod = row.Get<string>("Grupa");
                    tow.FlagaVat = row.Get<string>("Flaga").ToIntDef(1);
                }
			}

			tow.Symbol = towar.Kodtowaru.Left(40);

			// Idrodzaj 0 maps to type 1, 1 to 4, 2 to 2 and 3 to 3. Any other value falls back to
			// 1.
			switch (towar.Idrodzaj)
			{
				case 0: tow.Typ = 1; break;
				case 1: tow.Typ = 4; break;
				case 2: tow.Typ = 2; break;
				case 3: tow.Typ = 3; break;
				default: tow.Typ = 1; break;
			}

            // Works as for contractors, except that GRUPA selects the group name as well as
            // PODGRUPA the subgroup name. An empty result leaves TwrGrupa unset.
            string sciezka = Ekspkonf.GetParam("TOWARY_GRUPASCIEZKA", "");
            if (!string.IsNullOrWhiteSpace(sciezka))
            {
                if (sciezka.Equals("PODGRUPA", StringComparison.OrdinalIgnoreCase)) sciezka = towar.Podgrupa?.Nazwa ?? "";
                if (sciezka.Equals("GRUPA", StringComparison.OrdinalIgnoreCase)) sciezka = towar.Grupa?.Nazwa;
                if (!string.IsNullOrEmpty(sciezka))
                {
                    if (!sciezka.Contains(@"\|")) sciezka = sciezka.Replace(@"\", @"\|");
                    tow.TwrGrupa = sciezka;
                }
            }

            int XLErr = -1;
			XLErr = cdn_api.cdn_api.XLNowyTowar(SessionId, ref exxid, tow);

            if (XLErr == 0)
            {
                exxid = tow.GIDNumer;
                exxkod = tow.Kod;
                log = $"wyeksportowano '{towar.Skrotnazwy}', id w ERP XL: {exxid}";
                return true;
            }

            log = $"w czasie eksportu '{towar.Skrotnazwy}' wystąpił błąd ({XLErr}): {OpisBledu(26, XLErr)}";
            return false;
        }

		/// <summary>
		/// Creates an order header, adds one item per Zamdetail and closes the order. When
		/// FAKHEAD_DO_ZS is 1 it then issues an invoice from the order. exxid first holds the open
		/// document handle, then the order GIDNumer, and after a successful invoice the invoice
		/// GIDNumer; exxkod follows the same way. Any failure returns false with log set, and an
		/// invoice failure does so after the order is already saved.
		/// </summary>
		public bool DodajZamowienie(Zamhead z, out int exxid, out string exxkod, out string log)
		{
			int XLErr = -1;
			exxid = -1;
			exxkod = "";
			log = "";

			cdn_api.XLDokumentZamNagInfo_20240 zam = new cdn_api.XLDokumentZamNagInfo_20240()
			{
				Wersja = APIVersion
			};

			// An order is handled as a purchase order when Idtypu is 2 or when its category id
			// appears in the comma-separated setting. With "3,7", category 7 qualifies.
			bool zamzakupu = (z.Idtypu == 2) || Ekspkonf.GetParam("ZAMHEAD_ZZ_IDKATEGORII", "").Split(',').Contains(z.Idkategorii.ToString());

			string serianr;
			// ZAMHEAD_SERIA holds a literal series, KATEGORIA or NUMERSTR. NUMERSTR takes the last
			// segment after '/', so ZS/15/ABC gives ABC.
			serianr = Ekspkonf.GetParam("ZAMHEAD_SERIA", "");
			if (serianr.Equals("KATEGORIA")) serianr = z.Kategoria.Nazwa;
			if (serianr.Equals("NUMERSTR"))
			{
				var parts = z.Numerstr.Split('/');
				serianr = parts[parts.Length - 1];
			}
			zam.ZamSeria = serianr;

			string docobcy = "";
			// Purchase and sales orders each read their own setting. A keyword selects the
			// matching order field, any other value is used literally, and the prefix and suffix
			// are added only around a non-blank result.
			if (zamzakupu)
			{
				docobcy = Ekspkonf.GetParam("ZAMHEAD_DOKUMENTOBCY_ZZ", "");
				if (docobcy == "NUMER") docobcy = z.Numer.ToString();
				else if (docobcy == "NUMERSTR") docobcy = z.Numerstr;
				else if (docobcy == "NUMEROBCY") docobcy = z.Numerobcy;
				else if (docobcy == "NUMEREXX") docobcy = z.Numerexx;
				else if (docobcy == "UWAGI") docobcy = z.Uwagi;
                if (!string.IsNullOrWhiteSpace(docobcy)) docobcy = Ekspkonf.GetParam("ZAMHEAD_DOKUMENTOBCY_ZZ_PREFIX", "") + docobcy + Ekspkonf.GetParam("ZAMHEAD_DOKUMENTOBCY_ZZ_SUFIX", "");
			}
			else
			{
                docobcy = Ekspkonf.GetParam("ZAMHEAD_DOKUMENTOBCY_ZS", "");
                if (docobcy == "NUMER") docobcy = z.Numer.ToString();
                else if (docobcy == "NUMERSTR") docobcy = z.Numerstr;
                else if (docobcy == "NUMEROBCY") docobcy = z.Numerobcy;
                else if (docobcy == "NUMEREXX") docobcy = z.Numerexx;
                else if (docobcy == "UWAGI") docobcy = z.Uwagi;
                if (!string.IsNullOrWhiteSpace(docobcy)) docobcy = Ekspkonf.GetParam("ZAMHEAD_DOKUMENTOBCY_ZS_PREFIX", "") + docobcy + Ekspkonf.GetParam("ZAMHEAD_DOKUMENTOBCY_ZS_SUFIX", "");
            }
			zam.DokumentObcy = docobcy;

            zam.Akronim = z.Kontrahent.Skrotnazwy;
			zam.AkronimDocelowego = z.Odbiorca.Skrotnazwy;
			
			// All dates go through GetClarionDate. The issue date is today, not a date taken from
			// the order.
			zam.DataWystawienia = DateTime.Today.GetClarionDate();
			zam.GodzinaWystawienia = 1;
			zam.DataRealizacji = z.Terminrealizacji.GetClarionDate();
			zam.DataWaznosci = z.Datawaznosci.GetClarionDate();

			string opis = "";
			// Each enabled part is added with its own prefix and a CRLF. The final Trim removes
			// the trailing line break.
			if (Ekspkonf.GetParam("ZAMHEAD_OPIS_NUMEROBCY", "").Equals("1") && !string.IsNullOrWhiteSpace(z.Numerobcy)) opis += Ekspkonf.GetParam("ZAMHEAD_OPIS_NUMEROBCY_PREFIX", "") + z.Numerobcy + "\r\n";
			if (Ekspkonf.GetParam("ZAMHEAD_OPIS_UWAGI", "").Equals("1") && !string.IsNullOrWhiteSpace(z.Uwagi)) opis += Ekspkonf.GetParam("ZAMHEAD_OPIS_UWAGI_PREFIX", "") + z.Uwagi + "\r\n";
			if (Ekspkonf.GetParam("ZAMHEAD_OPIS_OPIS", "").Equals("1") && !string.IsNullOrWhiteSpace(z.Opis)) opis += Ekspkonf.GetParam("ZAMHEAD_OPIS_OPIS_PREFIX", "") + z.Opis + "\r\n";
			zam.Opis = opis.Trim();

            zam.Magazyn = z.Magazyn?.Infostring ?? "";

			if (Ekspkonf.GetParam("ZAMHEAD_CECHA_KATEGORIA", "").Equals("1"))
			{
				if (!string.IsNullOrWhiteSpace(z.Kategoria?.Nazwa)) zam.Cecha = z.Kategoria.Nazwa;
			}

			string idfp = ZalleVia.Consts.FieldValues.IDFORMYPLATNOSCI.NAME(z.Idformyplatnosci);
			if (!string.IsNullOrEmpty(idfp))
			{
				zam.FormaPl = FKDB.GetScalar<int>(FormaPl, defValue: 0, FKDB.P("Kon_Wartosc", idfp + "%"));
			}
			zam.TerminPlatnosci = z.Terminplatnosci;

			if (Ekspkonf.GetParam("ZAMHEAD_SPOSOBDOSTAWY", "").Equals("1"))
			{
				zam.SposobDst = ZalleVia.Consts.FieldValues.IDTRANSPORTU.NAME(z.Idtransportu);
			}

			// For a currency other than PLN the rate is sent as KursL with KursM 100, where KursL
			// is (int)(10000 * Kursl / Kursm). Kursl 4.25 and Kursm 1 give KursL 42500; the cast
			// drops any further fraction.
			zam.Waluta = z.Waluta.Kod;
			if (!z.Waluta.Kod.Equals("PLN"))
			{
				zam.TypKursu = 2;
				zam.KursL = (int)((10000m * z.Kursl) / z.Kursm);
				zam.KursM = 100;
			}

			// Purchase orders get type 5 with WspolnaWaluta 1. Sales orders get type 6 and set
			// WspolnaWaluta to 1 only for PLN.
			if (zamzakupu)
			{
				zam.WspolnaWaluta = 1;
				zam.Typ = 5;
			}
			else
			{
                if (z.Waluta.Kod.Equals("PLN")) zam.WspolnaWaluta = 1; else zam.WspolnaWaluta = 0;
                zam.Typ = 6;
			}

			zam.RealWCalosci = 1;

			XLErr = -1;
			// exxid receives the handle of the open order, which the item and close calls below
			// take instead of SessionId.
			XLErr = cdn_api.cdn_api.XLNowyDokumentZam(SessionId, ref exxid, zam);
			if (XLErr == 0)
			{
				// Holds the GIDFirma, GIDTyp, GIDNumer and GIDLp that the API assigns to each
				// item, in insertion order, so that invoice lines can point back to them.
				List<int[]> zampoz = new List<int[]>();
                
				foreach (Zamdetail p in z.Pozycje)
				{
                    cdn_api.XLDokumentZamElemInfo_20240 poz = new cdn_api.XLDokumentZamElemInfo_20240()
					{
                        Wersja = APIVersion,
                        Towar = p.Towar.Skrotnazwy,
                        Nazwa = p.Nazwa,
                        Opis = p.Modyfikator,
                        Ilosc = p.Ilosc.ToString("0.0000"),
                        JmZ = p.Jednostka.Nazwa,
					};

                    // Purchase lines use the document-currency price and the header currency.
                    // Sales lines use the line's own currency, price and rate, scaled like the
                    // header rate.
                    if (zamzakupu)
					{
                        poz.CenaKatalogowa = p.Cenawaldok.ToString("0.00");
						poz.Waluta = z.Waluta.Kod;
                    }		                
					else
					{
                        poz.CenaKatalogowa = p.Cenawal.ToString("0.00");
						poz.Waluta = p.Waluta.Kod;
						poz.KursL = (int)((10000m * p.Kursl) / p.Kursm);
						poz.KursM = 100;
                    }

					// Here Rabatproc is multiplied by -100, so 0.05 gives -5.00.
					poz.Rabat = (-100m * p.Rabatproc).ToString("0.00");

					IDictionary<string, object>? row;
                    if (FKDB.GetFirstRow(VAT(p.VAT.Nazwa), out row))
                    {
						poz.StawkaVAT = row.Get<string>("Stawka");
                        poz.GrupaVAT = row.Get<string>("Grupa");
                        poz.FlagaVat = row.Get<string>("Flaga").ToIntDef(1);
                    }

					XLErr = cdn_api.cdn_api.XLDodajPozycjeZam(exxid, poz);

                    if (XLErr == 0)
					{
						zampoz.Add(new int[] { poz.GIDFirma, poz.GIDTyp, poz.GIDNumer, poz.GIDLp });
					}
					else
					{
						log = $"W czasie dodawania pozycji zamówienia wystąpił błąd ({XLErr}): {OpisBledu(42, XLErr)}";
                        L?.Error(log);
                        return false;
                    }
				}

                cdn_api.XLZamkniecieDokumentuZamInfo_20240 zamk = new cdn_api.XLZamkniecieDokumentuZamInfo_20240();

				zamk.Wersja = APIVersion;

				// ZAMHEAD_BUFOR equal to 1 selects close mode 0, and any other value selects mode
				// 2. The invoice step below refuses to run when the setting is 1.
				if (Ekspkonf.GetParam("ZAMHEAD_BUFOR", "").Equals("1")) zamk.TrybZamkniecia = 0; else zamk.TrybZamkniecia = 2;

				XLErr = -1;
				XLErr = cdn_api.cdn_api.XLZamknijDokumentZam(exxid, zamk);
				if (XLErr == 0)
				{
					// After closing, zam.GIDNumer replaces the handle in exxid, and the order
					// number text is read through NumerZam.
					exxid = zam.GIDNumer;
					exxkod = FKDB.GetScalar<string>(NumerZam, defValue: "", FKDB.P("ZaN_GIDNumer", exxid));

					L?.Info($"  - dodano zamówienie '" + exxkod + "'");
					L?.Debug($"  - ZaN_GIDNumer={exxid}");

					//Jeżeli zamówienie do ZS i w konfiguracji eksportu włączona jest opcja DoZS2FS to trzeba
					//wystawić fakturę do zamówienia
					if (Ekspkonf.GetParam("FAKHEAD_DO_ZS", "").Equals("1"))
					{
						L?.Debug($"  - generowanie dokumentu FS do dokumentu ZS ...");
                        
                        // An invoice is issued only for sales orders that were closed with mode 2
                        // and had every item recorded. Otherwise false is returned even though the
                        // order is already saved.
                        if (zamzakupu)
						{
							string error = "Faktury mogą być generowane tylko do dokumentów ZS a nie do ZZ (wyeksportowano tylko zamówienie)!";
							
							log += error;
                            L?.Error(error);

                            return false;
                        }

						if (Ekspkonf.GetParam("ZAMHEAD_BUFOR", "").Equals("1"))
						{
							string error = "Zamówienie jest w buforze, zmień tryb zamknięcia zamówienia w konfiguracji eksportu (wyeksportowano tylko zamówienie)!";

							log += error;
                            L?.Error(error);

                            return false;
                        }

						if (z.Pozycje.Length != zampoz.Count)
						{
							L?.Error($"Ilość pozycji zamówienia ({zampoz.Count}) w ERP XL jest różna od ilości pozycji zamówienia ({z.Pozycje.Length}) (wyeksportowano tylko zamówienie)!");
                            return false;
                        }
                        
                        cdn_api.XLDokumentNagInfo_20240 fakt = new cdn_api.XLDokumentNagInfo_20240();

                        fakt.Wersja = APIVersion;
                        // The header refers to the order by its GID triple and copies its payment
                        // term and form. PobierzFakture filters on the same type value 2033.
                        fakt.Typ = 2033;
                        fakt.ZamFirma = zam.GIDFirma;
                        fakt.ZamNumer = zam.GIDNumer;
                        fakt.ZamTyp = zam.GIDTyp;
                        fakt.Termin = zam.TerminPlatnosci;
                        fakt.Forma = zam.FormaPl;
                        if (Ekspkonf.GetParam("FAKHEAD_DO_ZS_KOPIUJ_OPIS", "").Equals("1")) fakt.Opis = zam.Opis;
                        if (Ekspkonf.GetParam("FAKHEAD_DO_ZS_DATASPRZEDAZY_TERMINREALIZACJI", "").Equals("1")) fakt.DataSpr = z.Terminrealizacji.GetClarionDate();

                        int fe = -1;
                        XLErr = cdn_api.cdn_api.XLNowyDokument(SessionId, ref fe, fakt);
                        if (XLErr == 0)
						{ 
							// Each invoice line refers to one order item through its stored GID
							// quadruple, in the order in which the items were added.
							for (int i = 0; i < zampoz.Count; i++)
							{
								cdn_api.XLDokumentElemInfo_20240 item = new cdn_api.XLDokumentElemInfo_20240();

                                item.Wersja = APIVersion;
                                item.ZamFirma = zampoz[i][0];
                                item.ZamTyp = zampoz[i][1];
                                item.ZamNumer = zampoz[i][2];
                                item.ZamLp = zampoz[i][3];
								
								XLErr = cdn_api.cdn_api.XLDodajPozycje(fe, item);

								if (XLErr != 0)
								{
									log += $"W czasie dodawania pozycji nr {i+1} do FS z zamówienia wystąpił błąd ({XLErr}): {OpisBledu(2, XLErr)}";
                                    L?.Error(log);
                                    return false;
                                }
                            }

							cdn_api.XLZamkniecieDokumentuInfo_20240 fzam = new cdn_api.XLZamkniecieDokumentuInfo_20240();

							fzam.Wersja = APIVersion;
							// The close mode comes from FAKHEAD_DO_ZS_BUFOR and is 0 when missing
							// or not numeric.
							fzam.Tryb = Ekspkonf.GetParam("FAKHEAD_DO_ZS_BUFOR", "").ToIntDef(0);

							XLErr = cdn_api.cdn_api.XLZamknijDokument(fe, fzam);
							if (XLErr == 0)
							{ 
								// On success the invoice id and number replace the order values in
								// exxid and exxkod.
								fe = fakt.GIDNumer;
								string fs = FKDB.GetScalar<string>(NumerFak, "", FKDB.P("TrN_GIDNumer", fe));
                                L?.Info($"  - dodano fakturę '" + fs + "'");
								L?.Debug($"  - TrN_GIDNumer={fe}");

								exxid = fe;
								exxkod = fs;
                            }
							else
							{
								log += $"W czasie zamykania dokumentu FS do zamówienia wystąpił błąd ({XLErr}): {OpisBledu(7, XLErr)}";
                                L?.Error(log);
                                return false;
                            }
						}
						else
						{
							log += $"W czasie dodawania FS do zamówienia wystąpił błąd ({XLErr}): {OpisBledu(1, XLErr)}";
                            L?.Debug(log);
                            return false;
                        }
                    }

					return true;
				}
				else
				{
					log = $"W czasie zamykania zamówienia wystąpił błąd ({XLErr}): {OpisBledu(43, XLErr)}";
                    L?.Debug(log);
                    return false;
				}
            }

            log = $"W czasie dodawania nagłówka zamówienia wystąpił błąd ({XLErr}): {OpisBledu(41, XLErr)}";
            L?.Debug(log);
            return false;
        }
		
		/// <summary>
		/// Prints one invoice to a PDF in EKSPORT_KATALOG, named after its number with invalid
		/// filename characters replaced by '_'. An existing file is deleted first; if it still
		/// exists afterwards, the method fails before calling the API.
		/// </summary>
		public bool PobierzFakture(Fakhead f, out string log)
		{
			log = "";
			
			string plik = IO.IncludeTrailingBackslash(Ekspkonf.GetParam("EKSPORT_KATALOG", "")) + IO.ReplaceInvalidCharsInFilename(f.Numer_str, '_') + ".pdf";
			if (File.Exists(plik)) File.Delete(plik);
			if (File.Exists(plik))
			{
				log = "w czasie pobierania pliku '" + plik + "' wystąpił błąd: nie można usunąć pliku"; 
				return false;
			}

			// The source, format and print-definition ids come from the export configuration and
			// are -1 when missing. The SQL filter picks the header whose id IdOut returns for the
			// import program type and version.
			cdn_api.XLWydrukInfo_20240 wydruk = new cdn_api.XLWydrukInfo_20240()
			{
				Wersja = APIVersion,
                Zrodlo = Ekspkonf.GetParam("EKSPORT_IDZRODLO", "").ToIntDef(-1),
                Format = Ekspkonf.GetParam("EKSPORT_IDFORMAT", "").ToIntDef(-1),
                Wydruk = Ekspkonf.GetParam("EKSPORT_IDWYDRUK", "").ToIntDef(-1),
                FiltrSQL = $"(TrN_GIDTyp=2033 AND TrN_GIDNumer={f.IdOut(Konfimport.Typprogramu, Konfimport.Wersjazrodla)})",
                DrukujDoPliku = 1,
                PlikDocelowy = plik
            };

			int XLErr = cdn_api.cdn_api.XLWykonajPodanyWydruk(wydruk);

			if (XLErr == 0)
			{
				log = "fakturę " + f.Numer_str + " zapisano do pliku " + plik;
				return true;
			}

			log = $"w czasie pobierania pliku '{plik}' wystąpił błąd ({XLErr}): {OpisBledu(87, XLErr)}";
			return false;
		}

		public string IdFaktury { get => "SELECT TrN_GIDNumer " +
										"FROM CDN.TraNag " +
										"WHERE TrN_Stan < 6 AND TrN_DokumentObcy = ?"; }

		/// <summary>
		/// Builds the VAT lookup with the name inlined after removing spaces and doubling single
		/// quotes, so "23 %" becomes "23%". Stawka is the first two characters of Naz_Nazwa1, Flaga
		/// its eleventh, and Grupa the first character of Naz_Nazwa. When characters 6 to 7 of
		/// Naz_Nazwa1 equal Grupa, the row matches Stawka followed by %. Otherwise it matches those
		/// two characters themselves.
		/// </summary>
		public string VAT(string nazwa)
		{
			return $@"
SELECT
  RTRIM(SUBSTRING(Naz_Nazwa1, 1, 2)) Stawka,
  RTRIM(SUBSTRING(Naz_Nazwa1, 11, 1)) Flaga,
  SUBSTRING(Naz_Nazwa, 1, 1) Grupa
FROM CDN.Nazwy
WHERE Naz_GIDTyp = 624
AND CASE WHEN RTRIM(SUBSTRING(Naz_Nazwa1, 6, 2)) = SUBSTRING(Naz_Nazwa, 1, 1) THEN CONCAT(RTRIM(SUBSTRING(Naz_Nazwa1, 1, 2)), '%') ELSE RTRIM(SUBSTRING(Naz_Nazwa1, 6, 2)) END = '{nazwa.Replace(" ", "").Trim().Replace("'", "''")}'
";
        }
	}
}
