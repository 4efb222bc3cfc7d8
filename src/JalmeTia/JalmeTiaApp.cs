/*
 * Runs the shared lifecycle of a database console tool. Execute calls OnStart, which reads
 * switches, logs the environment, checks the arguments (falling back to an ini file) and connects.
 * It then runs the subclass's OnTest and/or OnExecute, and from its finally block calls OnStop,
 * which logs a summary and ends the process. GDB, P and IdZwzadania are filled by these start-up
 * steps and read later by the logging, progress and lock helpers. Log lines queued from any thread
 * are drained into a single text when ZwlogSave writes a task log record.
 */
using ZalleVia;
using static ZalleVia.Consts;
using ZalleVia.Interfaces;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using static ZalleVia.Utils.Env;

namespace JalmeTia
{
    /// <summary>
    /// Subclasses supply OnTest and OnExecute and call Execute once; Exit ends the process, so
    /// Execute never returns to its caller.
    /// </summary>
    public abstract class JalmeTiaApp
    {
        /// <summary>
        /// Entries stay queued until ZwlogGet drains them, which only happens through ZwlogSave
        /// when IdZwzadania is not -1.
        /// </summary>
        private ConcurrentQueue<string> ZwlogInfoful = new ConcurrentQueue<string>(); // Uwaga, to jest współdzielone dla wątków!

        public JalmeTiaApp()
        {
            // W systemach Linux (m.in. Docker) nie działa domyślnie kodowanie stron kodowych (pages) - jest wymagane jawne zarejestrowanie
            // tego dostawcy, inaczej nie zadziała np. odczyt pliku w stronie kodowej 1250
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Null until TestConnectionMilaFen runs, so ZwlogSave, UstawPostep, BeginLock and EndLock
        /// need a successful OnStart first.
        /// </summary>
        public MilaFenDb GDB;

        /// <summary>
        /// Built from GDB right after both connections succeed.
        /// </summary>
        public Parametry P;

        /// <summary>
        /// Czy NIE zamykać konsoli przed wyjściem z programu
        /// </summary>
        public bool NoClose = false;

        /// <summary>
        /// Tryb testowy - nie wykonuj zapytań na bazie danych
        /// </summary>
        public bool TestMode = false;

        /// <summary>
        /// Only takes effect when TestMode is off; OnTest then runs before OnExecute.
        /// </summary>
        public bool Pretest = false;

        /// <summary>
        /// Last progress percentage written, kept in 0–100; starting at 0 means a first unforced
        /// call with 0 is skipped.
        /// </summary>
        private int Postep = 0;

        public bool Help = false;

        /// <summary>
        /// Handed to GDB during connection, so a replacement logger must be assigned before
        /// Execute.
        /// </summary>
        public ILogger L = new ZalleVia.ConsoleLogger();
        /// <summary>
        /// Captured at construction and used for the preparation time, the start time line and the
        /// total runtime.
        /// </summary>
        public DateTime start = DateTime.Now;

        public string DbHost = "";
        public string DbPath = "";
        public string DbFile = "";

        /// <summary>
        /// -1 means no task is linked: ZwlogSave then does nothing, and UstawPostep also ignores 0.
        /// </summary>
        public int IdZwzadania { get; set; } = -1;

        /// <summary>
        /// Environment.TickCount of the last progress write; int.MinValue marks that none has
        /// happened yet.
        /// </summary>
        private int OstatniaZmianaPostepu = int.MinValue;

        /// <summary>
        /// Filled through the out parameter of ZalozBlokade and passed back by EndLock; stays -1
        /// until a lock is taken.
        /// </summary>
        private int IdBlokady = -1;

        public abstract void OnTest();

        public abstract void OnExecute();

        /// <summary>
        /// Can be called from worker threads because the queue is concurrent.
        /// </summary>
        protected void ZwlogAdd(string aLog)
        {
            ZwlogInfoful.Enqueue(aLog);
        }

        /// <summary>
        /// Adds the non-empty aLog last, then empties the queue into newline-terminated lines; for
        /// a queue "a", "b" and aLog "c" the result is "a", "b", "c", each followed by a newline.
        /// Returns "" when nothing is queued.
        /// </summary>
        private string ZwlogGet(string aLog)
        {
            if(!aLog.IsEmpty())
                ZwlogAdd(aLog);

            if(ZwlogInfoful.IsEmpty)
                return string.Empty;

            var sb = new StringBuilder(1024);
            while(ZwlogInfoful.TryDequeue(out var s))
                sb.AppendLine(s);

            return sb.ToString();
        }

        /// <summary>
        /// The record gets aInfo plus every line queued so far, optionally inside transaction t.
        /// The 8 default is labelled zwtOgolny inline.
        /// </summary>
        protected void ZwlogSave(string aInfo, IDbTransaction? t = null, int aParam1 = 0, int aTyplog = 8/*zwtOgolny*/, string aLog = "")
        {
            if(IdZwzadania == -1)
                return;
            var log = ZwlogGet(aLog);

            GDB.ZwlogInsert(IdZwzadania, aInfo, t, aParam1, aTyplog, log);
        }

        /// <summary>
        /// Override to supply a derived database class; TestConnectionMilaFen calls it once per
        /// connection attempt.
        /// </summary>
        public virtual MilaFenDb OnCreateDb()
        {
            return new MilaFenDb();
        }

        public virtual void OnStartHelp()
        {
            L?.Info("Aplikacja konsolowa MilaFen CRM");
            L?.Info("Nadpisz metodę OnStartHelp aby umieścić tutaj opis aplikacji");
        }

        /// <summary>
        /// Setting NoClose keeps the console open after help, because Exit waits for a key unless
        /// input is redirected.
        /// </summary>
        public virtual void OnHelp()
        {
            NoClose = true;

            OnStartHelp();

            L?.Info("Lista dostępnych parametrów dla aplikacji:");
            L?.Info("");

            ListHelpParam(CmdLineArgs.HELP, true, "Wyświetla tę pomoc");
            ListHelpParam(CmdLineArgs.POMOC, true, "Wyświetla tę pomoc");
            ListHelpParam(CmdLineArgs.DBHOST, false, "Adres IP lub nazwa serwera bazy danych", "192.168.1.100");
            ListHelpParam(CmdLineArgs.DBPATH, false, "Katalog lub alias bazy danych", "\"C:\\Program Files (x86)\\MilaFen\\Data\\\"");
            ListHelpParam(CmdLineArgs.DBFILE, false, "Nazwa pliku lub alias bazy danych (jeśli nie podano aliasu)", "firma.fdb");
            ListHelpParam(CmdLineArgs.INIPATH, false, $"Ścieżka do pliku {MilaFenIni.NAME}", $"\"C:\\Program Files (x86)\\MilaFen\\{MilaFenIni.NAME}\"");
            ListHelpParam(CmdLineArgs.NOCLOSE, true, "Nie zamyka konsoli po zakończeniu programu");
            ListHelpParam(CmdLineArgs.LOGLEVEL, false, "Poziom logowania (0 - Debug, 1 - Info (default), 2 - Warning, 3 - Error)", "1");
            ListHelpParam(CmdLineArgs.TEST, true, "Uruchom tylko tryb testowy");
            ListHelpParam(CmdLineArgs.PRETEST, true, "Uruchom tryb testowy przed właściwym działaniem");
        }

        /// <summary>
        /// An example is shown only when one is given and the parameter is not a plain switch; the
        /// name is padded to 25 characters. For name "abc", example "1" and isCheck false, the
        /// output is "  -abc", padding, the description, then ", np: -abc=1".
        /// </summary>
        protected void ListHelpParam(string name, bool isCheck, string description, string example = "")
        {
            if(!string.IsNullOrWhiteSpace(example))
                example = isCheck ? "" : $", np: -{name}={example}";

            L?.Info($"  -{name.PadRight(25)}{description}{example}");
        }

        /// <summary>
        /// Only the application line is written at Info level; the rest appear only when the log
        /// level allows Debug.
        /// </summary>
        public virtual void LogEnviroment()
        {
            L?.Info($"Aplikacja: {Assembly.GetEntryAssembly()?.GetName().Name} {Assembly.GetEntryAssembly()?.GetName().Version} {(Environment.Is64BitProcess ? "x64" : "x86")} ({BuildDateAttribute.GetBuildDate(null)?.ToString("yyyy.MM.dd HH:mm")})");
            L?.Debug("Build: Release");
            L?.Debug($"Tryb testowy: {(JestPrzelacznik(CmdLineArgs.TEST) ? "tak" : "nie")}");
            L?.Debug($"Ścieżka: {Environment.ProcessPath}");
            L?.Debug($"Parametry: {string.Join(" ", Environment.GetCommandLineArgs().Skip(1))}");
            L?.Debug($"System: {Environment.OSVersion} {(Environment.Is64BitOperatingSystem ? "x64" : "x86")}");
            L?.Debug($"Użytkownik: {Environment.UserName}");
            L?.Debug($"LogLevel: {L?.LogLevel}");
            L?.Debug($"Data i czas uruchomienia: {start.ToString("yyyy.MM.dd HH:mm:ss")}");
            L?.Debug($"");
        }

        /// <summary>
        /// Must run before OnCheckArgs and TestConnectionMilaFen, which rely on these fields. A
        /// missing or non-numeric log level becomes 1 before InRange(0, 3); a missing task id
        /// becomes -1.
        /// </summary>
        public void ReadArgs()
        {
            NoClose = JestPrzelacznik(CmdLineArgs.NOCLOSE);
            TestMode = JestPrzelacznik(CmdLineArgs.TEST);
            Pretest = JestPrzelacznik(CmdLineArgs.PRETEST);

            L?.SetLogLevel(WartoscPrzelacznika(CmdLineArgs.LOGLEVEL, "").ToIntDef(1).InRange(0, 3));

            DbHost = WartoscPrzelacznika(CmdLineArgs.DBHOST, "127.0.0.1");
            DbPath = WartoscPrzelacznika(CmdLineArgs.DBPATH, "");
            DbFile = WartoscPrzelacznika(CmdLineArgs.DBFILE, "");

            IdZwzadania = WartoscPrzelacznika(CmdLineArgs.ZWZADANIA_ID, "").ToIntDef(-1);

            Help = JestPrzelacznik(CmdLineArgs.HELP) || JestPrzelacznik(CmdLineArgs.POMOC);
        }

        /// <summary>
        /// Returning false stops Execute before any connection, and OnStop still runs.
        /// </summary>
        public virtual bool OnCheckArgs()
        {
            if(Help) {
                OnHelp();
                return false;
            }

            // The ini file is consulted only when path and file are both blank, including
            // whitespace-only values.
            if(string.IsNullOrWhiteSpace(DbPath + DbFile))
                ReadMilaFenIni();

            if(string.IsNullOrWhiteSpace(DbPath + DbFile)) {
                L?.Error($"Nie określono parametrów aliasu lub ścieżki do bazy danych MilaFen CRM ({CmdLineArgs.DBPATH},{CmdLineArgs.DBFILE})");
                L?.Error("Nie udało się także wczytać ich z pliku " + MilaFenIni.NAME);
                L?.Error("Użyj przełącznika -pomoc aby uzyskać więcej szczegółów dotyczących sposobu uruchomienia aplikacji");
                L?.Error($"Przykładowe parametry: -{CmdLineArgs.DBHOST}=127.0.0.1 -{CmdLineArgs.DBPATH}=alias");
                L?.Error($"Lub: -{CmdLineArgs.INIPATH}=\"C:\\MILAFEN-REPLIKA\\MilaFen.ini\\\"");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Odczytuje parametry połączenia z bazą danych z globalnego pliku ini
        /// </summary>
        private void ReadMilaFenIni()
        {
            // Forward slashes are turned into the platform separator. Without the switch, the file
            // next to the running executable is used.
            var pini = WartoscPrzelacznika(CmdLineArgs.INIPATH, "").Replace('/', Path.DirectorySeparatorChar);
            if(string.IsNullOrWhiteSpace(pini))
                pini = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), MilaFenIni.NAME);

            L?.Debug("Wczytywanie parametrów z " + pini);
            if(!File.Exists(pini)) {
                L?.Debug("Nie zneleziono pliku .ini lub brak dostępu");
                return;
            }

            // Keys are matched as case-sensitive line prefixes, and the value starts one character
            // after the key and is trimmed. A later matching line overwrites an earlier one, and a
            // host found here replaces the command-line or default host.
            foreach(var l in File.ReadAllLines(pini)) {
                if(l.StartsWith(MilaFenIni.SQLHOST)) {
                    DbHost = l.Substring(MilaFenIni.SQLHOST.Length + 1).Trim();
                    // Drops a port suffix, so "db:3050" becomes "db".
                    DbHost = DbHost.Split(':')[0];
                }
                else if(l.StartsWith(MilaFenIni.SQLPATH)) {
                    DbPath = l.Substring(MilaFenIni.SQLPATH.Length + 1).Trim();
                }
                else if(l.StartsWith(MilaFenIni.SQLDATABASE)) {
                    DbFile = l.Substring(MilaFenIni.SQLDATABASE.Length + 1).Trim();
                }
            }
            L?.Debug($"Wczytano ({MilaFenIni.SQLHOST}={DbHost ?? ""}, {MilaFenIni.SQLPATH}={DbPath ?? ""}, {MilaFenIni.SQLDATABASE}={DbFile ?? ""})");
        }

        /// <summary>
        /// Two connections must succeed: one with the initial credentials and one after
        /// SwitchToSysdba. Either failure returns false with GDB already assigned but P left unset.
        /// </summary>
        public virtual bool TestConnectionMilaFen()
        {
            L?.Info("Łączenie z bazą danych MilaFen CRM ...");

            var stIconnect = Stopwatch.StartNew();
            GDB = OnCreateDb();
            GDB.Host = DbHost;
            GDB.Name = ZalleVia.Utils.String.CombinePathFileAlias(DbPath, DbFile);
            GDB.L = L;
            if(!GDB.Connect()) {
                L?.Error("Nie udało się połączyć (1) z bazą danych MilaFen CRM!");
                return false;
            }

            GDB.SwitchToSysdba();

            if(!GDB.Connect()) {
                L?.Error("Nie udało się połączyć (2) z bazą danych MilaFen CRM!");
                return false;
            }

            L?.Info($"Wersja serwera Firebird: {GDB.GetServerVersion()}");

            // Splits the timing: everything up to here counts as connection time, and the rest is
            // the time to load Parametry.
            var stconnect = stIconnect.Elapsed;

            P = new Parametry(GDB);

            L?.Info($"Połączenie z bazą {Stoper.Format(stconnect)}, parametry {Stoper.Format(stIconnect.Elapsed - stconnect)}");

            return true;
        }

        /// <summary>
        /// The order matters: switches, environment log, argument check, then connection. The first
        /// failing step returns false.
        /// </summary>
        public virtual bool OnStart()
        {
            ReadArgs();

            LogEnviroment();

            if(!OnCheckArgs())
                return false;

            if(!TestConnectionMilaFen())
                return false;

            return true;
        }

        //Pokazuje sumę czasu działania programu oraz datę i czas zamknięcia programu
        public virtual void OnStop()
        {
            LogSummary();
            Exit();
        }

        /// <summary>
        /// uruchamia przygotowanie/start do pracy oraz przekazuje do wykonywania zapytań w bazie danych do
        /// metody wykonywania zapytań w bazie danych
        /// </summary>
        public void Execute()
        {
            // Exceptions are logged with one level of inner exception and are not rethrown;
            // Environment.ExitCode is not changed here, so the exit summary shows whatever code
            // was set before.
            try {
                if(OnStart()) {
                    L?.Info("Przygotowanie do pracy " + Stoper.Format(DateTime.Now - start));
                    L?.Info("");

                    // TestMode takes precedence: OnExecute never runs in test mode, even when
                    // Pretest is also set.
                    if(TestMode)
                        OnTest();
                    else {
                        if(Pretest)
                            OnTest();
                        OnExecute();
                    }
                }
            } catch(Exception ex) {
                if(ex.InnerException != null)
                    L?.Error($"W czasie działania aplikacji wystąpił błąd: [{ex.GetType().Name} => {ex.InnerException.GetType().Name}] \"{ex.Message.Trim()} => {ex.InnerException.Message.Trim()}\"!");
                else
                    L?.Error($"W czasie działania aplikacji wystąpił błąd: [{ex.GetType().Name}] \"{ex.Message.Trim()}\"!");
            } finally {
                OnStop();
            }
        }

        /// <summary>
        /// Wyświetla podsumowanie łącznego czasu pracy programu
        /// </summary>
        public void LogSummary()
        {
            L.Info(string.Empty);
            L.Info("Data i czas zakończenia: " + DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss"));
            TimeSpan runtime = DateTime.Now.Subtract(start);
            L.Info("Łączny czas wykonania: " + runtime.ToString(@"hh\:mm\:ss"));
        }

        /// <summary>
        /// Non-positive ids skip locking and report success. On failure an error is logged and
        /// false returned, so the caller should stop; IdBlokady holds whatever ZalozBlokade
        /// returned.
        /// </summary>
        protected bool BeginLock(int aIdTabeli, int aIdRekordu)
        {
            //W przypadku braku Idtabeli lub IdRekordu blokada nie jest zakładana, ani usuwana
            if(aIdTabeli <= 0 || aIdRekordu <= 0)
                return true;

            // uwaga na istniejącą już blokadę - użytkownik może przerwać pracę programu (crtl+c) - wtedy blokada zostaje =
            // operacja finally z usuwaniem blokady nie jest wykonywana
            if(!GDB.ZalozBlokade(aIdTabeli, aIdRekordu, -1, out var msg, out IdBlokady)) {
                L.Error("Nie można uruchomić aplikacji - poprzednie jej działanie nie zakończyło się prawidłowo (możesz użyć funkcji 'Porządkowanie bazy danych' aby zresetować blokadę)!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removes the lock whose id BeginLock last stored, or -1 if no lock was ever taken.
        /// </summary>
        protected void EndLock()
        {
            GDB.UsunBlokade(IdBlokady);
        }

        /// <summary>
        /// Warunkowo wykonaj zamknięcie aplikacji gdy kod zakończenia wskazuje na błąd (czyli == 1)
        /// </summary>
        public void ConditionalExit()
        {
            // Ends the process only when the exit code is 1; other codes let execution continue.
            if(Environment.ExitCode == 1)
                Exit();
        }

        /// <summary>
        /// Kończy pracę aplikacji, oczekuje na naciśnięcie dowolnego klawisza, jeśli podano NoClose
        /// </summary>
        public void Exit()
        {
            //Pokaż czy była praca w trybie testowym
            if(TestMode)
                L?.Info("Zakończono pracę w trybie testowym");

            // Only the message depends on the code; the process always exits with the same value.
            switch(Environment.ExitCode) {
                case 0: L?.Info($"Zakończono powodzeniem (ExitCode = {Environment.ExitCode})"); break;
                case 1: L?.Info($"Zakończono z błędem (ExitCode = {Environment.ExitCode})"); break;
                case 2: L?.Info($"Aplikacja została zatrzymana przez aplikację nadrzędną (ExitCode = {Environment.ExitCode})"); break;
                case 3: L?.Info($"Zakończono z ostrzeżeniami (ExitCode = {Environment.ExitCode})"); break;
                case 4: L?.Info($"Aplikacja została zatrzymana przez aplikację nadrzędną z powodu przekroczenia limitu czasu (ExitCode = {Environment.ExitCode})"); break;
                default:
                    L?.Info($"Zakończono z nieznanym kodem (ExitCode = {Environment.ExitCode})");
                    break;
            }

            //Jeśli przełącznik noclose jest włączony - czekaj na naciśnięcie klawisza
            if(NoClose && !Console.IsInputRedirected)
                Console.ReadKey();

            // Terminates the process with the current code; nothing after this call runs.
            Environment.Exit(Environment.ExitCode);
        }

        /// <summary>
        /// Writes a task progress percentage at most once per second and only when it grows. 42.6
        /// rounds to 43, -5 becomes 0 and 150 becomes 100; Math.Round uses banker's rounding, so
        /// 42.5 gives 42. aForce bypasses both the growth and the time checks.
        /// </summary>
        public void UstawPostep(double aPostep, IDbTransaction? t = null, bool aForce = false, bool aAutonomousTrans = false, bool aEvent = false)
        {
            if(IdZwzadania == -1 || IdZwzadania == 0)
                return; //Nie ma synchronizacji pracy aplikacji - czyli raczej nie wykonujemy operacji w bazie - z założenia jednak
            var p = (int)Math.Round(aPostep);
            if(p < 0) p = 0;
            if(p > 100) p = 100;
            if(Postep >= p && !aForce)
                return; //Nie wykonuj operacji jeśli postęp jest taki sam jak wcześniej
            // Example: after 40 is written at tick T, 45 at T+500 is dropped and 46 at T+1200 is
            // written; the first call is never throttled.
            if(OstatniaZmianaPostepu != int.MinValue && (Environment.TickCount - OstatniaZmianaPostepu) < 1000 && !aForce)
                return;
            // Postep and the timestamp are updated before the database write, so a failing write
            // still counts as sent.
            Postep = p;

            OstatniaZmianaPostepu = Environment.TickCount;


            GDB.UstawPostep(IdZwzadania, p, t, aAutonomousTrans, aEvent);
        }
    }
}
