/*
 * Imports data from a source database (FKDB) into the target database (GDB, seen typed as DB) as
 * one run of stages in a fixed order. OnCheckArgs reads the configuration id. OnStart loads that
 * configuration and tests the source connection. OnExecute then runs the stages under a lock. Most
 * stages follow one pattern: skip when their SQL is blank or their option is off, optionally ask
 * BeforeImport for permission, read rows from FKDB, pass each row to an abstract handler inside a
 * single GDB transaction, commit or roll back and rethrow, then log a summary. Subclasses supply
 * the SQL texts and the per-row handlers; the shared dictionaries hold ids collected during the
 * run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ZalleVia;
using ZalleVia.DB;
using ZalleVia.Entities;
using JalmeTia;
using static ZalleVia.Utils;
using static ZalleVia.Consts;

namespace MilaFenImport
{
    /// <summary>
    /// Abstract import driver: the stage order and transaction handling live here, while all
    /// source-specific reading and mapping is left to the abstract members at the end.
    /// </summary>
    public abstract class MilaFenImportApp : JalmeTiaApp
    {
        /// <summary>
        /// Source connection that every stage reads from; it is not assigned in this class, so it
        /// must be set before OnExecute runs any stage.
        /// </summary>
        public Db FKDB;
        /// <summary>
        /// Keys are joined into IdMagazynowFK and values into IdMagazynowMilaFen; nothing in this
        /// class adds entries.
        /// </summary>
        public Dictionary<int, int> MagazynyIdx = new Dictionary<int, int>();

        /// <summary>
        /// Acts as a lookup cache for ImportujTowary(aId) and is handed to
        /// DB.PobierzTowarDlaUslugJednorazowych to be filled.
        /// </summary>
        public Dictionary<int, int> TowaryIdx = new Dictionary<int, int>();

        /// <summary>
        /// Acts as a lookup cache for ImportujKontrahentow(aId); a hit returns the stored value
        /// without querying FKDB.
        /// </summary>
        public Dictionary<int, int> KontrahenciIdx = new Dictionary<int, int>();

        /// <summary>
        /// Has no initializer. It stays null unless PobierzWplaty runs past its early returns and
        /// GetDictionary assigns it through the out parameter.
        /// </summary>
        public Dictionary<int, decimal> WplatyIdx;

        public Dictionary<int, int> FakHeadIdx = new Dictionary<int, int>();

        public Dictionary<string, int> MagHeadIdx = new Dictionary<string, int>();

        /// <summary>
        /// Assigned by GetKonfimport. BeforeImport and AfterImport read konfimport.Id, so neither
        /// may run before the configuration is loaded.
        /// </summary>
        public Konfimport konfimport;

        /// <summary>
        /// Built from konfimport in GetKonfimport; its flags decide which stages of OnExecute do
        /// any work.
        /// </summary>
        public OpcjeGimp opcjegimp;

        /// <summary>
        /// Starts at -1 and is overwritten in OnCheckArgs; any value of zero or below makes
        /// OnCheckArgs fail.
        /// </summary>
        public int idKonfimport = -1;

        /// <summary>
        /// Passed unchanged to every stat object created by the stages.
        /// </summary>
        public bool BZMOFF;

        /// <summary>
        /// Zero means no lookup has succeeded yet. PobierzKontrahentaDlaParagonow returns early for
        /// any nonzero value, so a negative result from the lookup also stops later retries.
        /// </summary>
        public int ParagonyId;

        protected MilaFenImportApp()
        {
        }

        /// <summary>
        /// Used only in the error message when the configuration's program type does not match
        /// IdSystemOut.
        /// </summary>
        public abstract string SystemOut { get; }

        /// <summary>
        /// Compared with konfimport.Typprogramu; a mismatch makes GetKonfimport, and so OnStart,
        /// fail.
        /// </summary>
        public abstract int IdSystemOut { get; }

        /// <summary>
        /// Casts GDB on each access; this succeeds because OnCreateDb below creates a
        /// MilaFenImportDb.
        /// </summary>
        public MilaFenImportDb DB => (MilaFenImportDb)GDB;

        /// <summary>
        /// For example, keys 3 and 7 give "3,7"; an empty dictionary gives an empty string. The
        /// order follows dictionary enumeration.
        /// </summary>
        public string IdMagazynowFK => string.Join(",", MagazynyIdx.Keys.ToArray());

        /// <summary>
        /// Same join over the values; this list is passed to DB.UsunStanyMagazynowe to limit
        /// removal of stock rows.
        /// </summary>
        public string IdMagazynowMilaFen => string.Join(",", MagazynyIdx.Values.ToArray());

        public override MilaFenDb OnCreateDb()
        {
            return new MilaFenImportDb();
        }

        /// <summary>
        /// Order matters: base start first, then the configuration (which needs the target DB),
        /// then the source connection test. The first failure returns false and skips the remaining
        /// checks.
        /// </summary>
        public override bool OnStart()
        {
            if (base.OnStart())
            {
                if (!GetKonfimport())
                {
                    return false;
                }
                if (!OnTestConnectionFK())
                {
                    return false;
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        public abstract bool OnTestConnectionFK();

        public abstract void OnLogKonfimport();

        /// <summary>
        /// Each per-row handler receives the stage's open transaction and the stage's stat object;
        /// the stage commits only after the handler has run for every row.
        /// </summary>
        public abstract void OnImportujMagazyn(IDbTransaction t, DataRow r, ImportStat s);

        /// <summary>
        /// The returned value becomes ImportujTowary's result; when several rows are processed,
        /// only the last row's value is kept.
        /// </summary>
        public abstract int OnImportujTowar(IDbTransaction t, DataRow r, ImportStat2 s);

        public abstract void OnImportujZdjecieIOpisTowaru(IDbTransaction t, DataRow r, ImportStat s);

        /// <summary>
        /// A positive return is kept as an id of a stock row that is still present; zero or
        /// negative values are not added to the set passed to UsunStanyMagazynowe.
        /// </summary>
        public abstract int OnImportujStanMagazynowy(IDbTransaction t, DataRow r, MagStat s);

        /// <summary>
        /// The returned value becomes ImportujKontrahentow's result, last row winning, as with
        /// products.
        /// </summary>
        public abstract int OnImportujKontrahenta(IDbTransaction t, DataRow r, ImportStatKontrahentow s);

        public abstract void OnImportujFakture(IDbTransaction t, DataRow r, ImportStat2 s);

        public abstract void OnImportujFakturyPozycja(IDbTransaction t, DataRow r, ImportStat2 s);

        public abstract void OnImportujFakturyWplata(IDbTransaction t, DataRow r, ImportStat2 s);

        public abstract void OnImportujDokumentMagazynowy(IDbTransaction t, DataRow r, ImportStatDokumentowMagazynowych s);

        public abstract void OnImportujDokumentyMagazynowePozycja(IDbTransaction t, DataRow r, ImportStat2 s);

        /// <summary>
        /// Runs the whole import. If the stage-0 check says no, or the lock cannot be taken,
        /// nothing else runs; note that AfterImport(0) is not called in either case.
        /// </summary>
        public override void OnExecute()
        {
            // BeforeImport also returns false when its procedure yields no row, so a missing
            // result disables the run just as a set bit 0 does.
            if (!BeforeImport(0))
            {
                L.Error("Procedura '" + BeforeAfterImport.C_BEFORE + "' zwrócila wartość oznaczającą wyłączenie importu!");
                return;
            }
            // When locking fails the method returns before the try block, so EndLock is not called
            // for a lock it never took.
            if (!BeginLock(1000, idKonfimport))
            {
                return;
            }

            // For example, step 7 gives 7 / 0.2 = 35 percent, and the final call in finally gives
            // 100.
            double steps = 20 / 100.0; // postęp w procentach: krok i z 20 to i / steps = 5 * i %

            try
            {
                // Each call checks its own SQL and options, so a disabled stage only moves the
                // progress value. An exception from any stage skips all later stages.
                UstawPostep(1 / steps);
                ImportujMagazyny();
                UstawPostep(2 / steps);
                PobierzTowarDlaUslugJednorazowych();
                UstawPostep(3 / steps);
                ImportujTowary();
                UstawPostep(4 / steps);
                ArchiwizujUsunieteTowary();
                UstawPostep(5 / steps);
                ImportujZdjeciaIOpisyTowarow();
                UstawPostep(6 / steps);
                ImportujStanyMagazynowe();
                UstawPostep(7 / steps);
                ImportujKontrahentow();
                UstawPostep(8 / steps);
                ArchiwizujUsunietychKontrahentow();
                UstawPostep(9 / steps);
                // Placed after the contractor stages and before invoices; it is a no-op once
                // ParagonyId is nonzero.
                PobierzKontrahentaDlaParagonow();
                UstawPostep(10 / steps);
                UsunFakturyUsunietychKontrahentow();
                UstawPostep(11 / steps);
                // Fills WplatyIdx before the invoice stages run.
                PobierzWplaty();
                UstawPostep(12 / steps);
                ImportujFaktury();
                UstawPostep(13 / steps);
                ImportujFakturyPozycje();
                UstawPostep(14 / steps);
                ImportujFakturyWplaty();
                UstawPostep(15 / steps);
                UsunUsunieteFaktury();
                UstawPostep(16 / steps);
                ImportujDokumentyMagazynowe();
                UstawPostep(17 / steps);
                ImportujDokumentyMagazynowePozycje();
                UstawPostep(18 / steps);
                UsunUsunieteDokumentyMagazynowe();
                UstawPostep(19 / steps);
            }
            finally
            {
                // Runs even when a stage throws: the lock is released, the stage-0 after-procedure
                // runs, and progress reaches 100 before the exception propagates.
                EndLock();
                AfterImport(0);
                UstawPostep(20 / steps);
            }
        }

        /// <summary>
        /// The base result is kept only when a valid configuration id was given; a missing id
        /// forces false regardless of the base checks.
        /// </summary>
        public override bool OnCheckArgs()
        {
            bool result = base.OnCheckArgs();
            // ToIntDef(0) turns an absent or non-numeric switch into 0. For example, "=abc"
            // becomes 0 and is rejected below.
            idKonfimport = Env.WartoscPrzelacznika(CmdLineArgs.KONFIMPORT_ID, "").ToIntDef(0);
            BZMOFF = Env.JestPrzelacznik(CmdLineArgs.BZMOFF);

            if (idKonfimport <= 0)
            {
                L.Error($"Nie określono konfiguracji importu ({CmdLineArgs.KONFIMPORT_ID})!");
                // Logs an example command line built from the switch constants, to show the
                // expected syntax.
                L.Error($"Przykładowe parametry: -{CmdLineArgs.DBHOST}=127.0.0.1 -{CmdLineArgs.NOCLOSE} -{CmdLineArgs.LOGLEVEL}=0 -{CmdLineArgs.DBPATH}=alias -{CmdLineArgs.KONFIMPORT_ID}=51 -{CmdLineArgs.ZWZADANIA_ID}=-23");
                return false;
            }

            return result;
        }

        public override void OnHelp()
        {
            base.OnHelp();
            ListHelpParam(CmdLineArgs.KONFIMPORT_ID, false, "ID konfiguracji importu (KONFIMPORT.IDKONFIMPORT)", "1");
            ListHelpParam(CmdLineArgs.ZWZADANIA_ID, false, "ID zadania wsadowego", "-6");
            ListHelpParam(CmdLineArgs.BZMOFF, true, "Wyłącza logowanie wpisów BZM (brak zmian)", "");
        }

        /// <summary>
        /// Loads configuration idKonfimport through DB and checks that it belongs to this source
        /// program. It then builds the options and logs them through the subclass.
        /// </summary>
        public bool GetKonfimport()
        {
            if (!DB.GetKonfImport(out konfimport, idKonfimport))
            {
                L.Error($"Nie udało się pobrać konfiguracji importu o ID = {idKonfimport}!");
                return false;
            }

            L.Info($"Pobrano konfigurację importu o ID = {idKonfimport}");

            if (konfimport.Typprogramu != IdSystemOut)
            {
                L.Error($"Konfiguracja importu o podanym ID = {konfimport.Id} nie dotyczy programu {SystemOut}");
                return false;
            }

            opcjegimp = new OpcjeGimp(konfimport);
            // These are static fields on MilaFenImportDb.SQL, so the SQL layer sees the same
            // configuration and options as this instance; any other instance would share them.
            MilaFenImportDb.SQL.konfimport = konfimport;
            MilaFenImportDb.SQL.opcjegimp = opcjegimp;
            OnLogKonfimport();
            return true;
        }

        /// <summary>
        /// Calls the before-import procedure for stage etap with AID = konfimport.Id, inside trans
        /// when one is given. Bit 0 of ORESULT set means skip. For example, ORESULT 3 has bit 0 set
        /// and gives false, while 2 gives true. No result row also gives false.
        /// </summary>
        protected bool BeforeImport(int etap, IDbTransaction t = null)
        {
            if (GDB.GetFirstRow(BeforeAfterImport.BeforeImportSQL(etap), out var data, t, GDB.P("AID", konfimport.Id)))
            {
                L.Debug($"BEFOREIMPORT({etap}) = {data["ORESULT"]} {data["OMESSAGE"]}");
                L.Debug("");
                return !((int)data["ORESULT"]).GetBit(0);
            }

            return false;
        }

        /// <summary>
        /// The after-procedure's result is only logged and never changes control flow. It runs
        /// without a transaction argument.
        /// </summary>
        protected void AfterImport(int etap)
        {
            if (GDB.GetFirstRow(BeforeAfterImport.AfterImportSQL(etap), out var data, GDB.P("AID", konfimport.Id)))
            {
                L.Debug($"AFTERIMPORT({etap}) = {data["ORESULT"]} {data["OMESSAGE"]}");
                L.Debug("");
            }
        }

        /// <summary>
        /// Skips when no short name is configured or when an id is already stored. A result of 0
        /// leaves ParagonyId at 0, so a later call would search again.
        /// </summary>
        protected void PobierzKontrahentaDlaParagonow()
        {
            if (string.IsNullOrWhiteSpace(konfimport.Nazwaskrotkon) || ParagonyId != 0)
            {
                return;
            }

            L.Info($"Pobieranie kontrahenta dla paragonów \"{konfimport.Nazwaskrotkon}\" ...");
            ParagonyId = DB.PobierzKontrahentaDlaParagonow(konfimport.Nazwaskrotkon);

            if (ParagonyId > 0)
            {
                L.Info($"Kontrahent dla paragonów: milafen://25/{ParagonyId}");
            }
            else
            {
                L.Info("Nie znaleziono kontrahenta dla paragonów!");
            }
        }

        /// <summary>
        /// Only needed when sales invoices or warehouse documents are imported; the lookup writes
        /// its result into TowaryIdx.
        /// </summary>
        protected void PobierzTowarDlaUslugJednorazowych()
        {
            if (!opcjegimp.ImpFakturyS && !opcjegimp.ImportDokMag)
            {
                return;
            }

            L.Info("Pobieranie towaru dla usług jednorazowych ...");
            DB.PobierzTowarDlaUslugJednorazowych(TowaryIdx);
        }

        protected virtual void OnBeforeImport()
        {
        }

        protected virtual void OnAfterImport()
        {
        }

        /// <summary>
        /// Runs when any of five options is on (products, sales or purchase invoices, warehouse
        /// documents, stock), not just for one dedicated warehouse option. It has no stage number
        /// for BeforeImport or AfterImport.
        /// </summary>
        private void ImportujMagazyny()
        {
            if (string.IsNullOrWhiteSpace(MagazynySQL))
            {
                return;
            }

            if (!opcjegimp.ImpTowary && !opcjegimp.ImpFakturyS && !opcjegimp.ImpFakturyZ && !opcjegimp.ImportDokMag &&
                !opcjegimp.ImportStanyM)
            {
                return;
            }

            var importStat = new ImportStat("MG", "Magazyny", L, false, BZMOFF);
            // The transaction is opened only when the query reports a positive row count;
            // otherwise the summary is logged with nothing processed.
            if (FKDB.GetDataTable(MagazynySQL, out var t) > 0)
            {
                using (var tr = GDB.StartTransaction(false))
                {
                    try
                    {
                        foreach (DataRow dataRow in t.Rows)
                        {
                            OnImportujMagazyn(tr, dataRow, importStat);
                        }

                        // One commit covers all rows, so a single failing row rolls back every
                        // warehouse from this stage. The rethrow then aborts the rest of
                        // OnExecute.
                        tr.Commit();
                    }
                    catch (Exception ex)
                    {
                        tr.Rollback();
                        L.Error("W czasie przetwarzania magazynów wystąpił błąd: " + ex.Message);
                        throw;
                    }
                }
            }

            importStat.LogSummary();
        }

        /// <summary>
        /// Has two modes. With aId &lt; 0 it is a bulk stage gated by ImpTowary and stage 1
        /// before/after procedures. With aId &gt;= 0 it fetches one product on demand, ignores
        /// ImpTowary, and checks TowaryIdx first. When trans is given, rows are written in the
        /// caller's transaction and the caller commits.
        /// </summary>
        public virtual int ImportujTowary(int aId = -1, IDbTransaction trans = null)
        {
            int result = -1;
            // TowarySQL is evaluated here and again for the query; a blank text for this id
            // returns -1 without touching anything.
            if (string.IsNullOrWhiteSpace(TowarySQL(aId)))
            {
                return result;
            }
            if (!opcjegimp.ImpTowary && aId < 0)
            {
                return result;
            }

            if (aId < 0)
            {
                if (!BeforeImport(1, trans))
                {
                    return -1;
                }
            }
            else
            {
                // On a miss TryGetValue sets result to 0. If the source query then returns no
                // rows, the method returns 0, not -1.
                if (TowaryIdx.TryGetValue(aId, out result))
                {
                    return result;
                }
            }

            // The fourth argument is true only in single-record mode.
            var importStat = new ImportStat2("TW", "Towary", L, aId >= 0, BZMOFF);
            if (FKDB.GetDataTable(TowarySQL(aId), out var t) > 0)
            {
                // With a caller transaction, tr is null; using accepts null and disposes nothing,
                // and the ?. calls below skip commit and rollback.
                using (var tr = trans == null ? GDB.StartTransaction(false) : null)
                {
                    try
                    {
                        foreach (DataRow dataRow in t.Rows)
                        {
                            result = OnImportujTowar(tr ?? trans, dataRow, importStat);
                        }

                        tr?.Commit();
                    }
                    catch (Exception ex)
                    {
                        tr?.Rollback();
                        L.Error("W czasie przetwarzania towarów wystąpił błąd: " + ex.Message);
                        throw;
                    }
                }
            }

            importStat.LogSummary();

            // Only the bulk mode runs the stage-1 after-procedure.
            if (aId < 0)
            {
                AfterImport(1);
            }

            return result;
        }

        /// <summary>
        /// Reads the set of product ids present in the source and passes it to
        /// DB.ArchiwizujUsunieteTowary in one transaction.
        /// </summary>
        public virtual void ArchiwizujUsunieteTowary()
        {
            if (string.IsNullOrWhiteSpace(TowaryIdSQL))
            {
                return;
            }
            if (!opcjegimp.ArchiwizujUsunieteTowary)
            {
                return;
            }

            var arcStat = new ArcStat("AT", "Archiwizacja towarów", L, false, BZMOFF);
            // Zero or more ids go ahead, so an empty source set still reaches the archiving call;
            // only a negative return skips it.
            if (FKDB.GetHashSet<int>(TowaryIdSQL, out var hash) >= 0)
            {
                // Id 0 is added to the set before archiving (a no-op if already present); the
                // contractor variant below does not add it.
                hash.Add(0);
                using (var tr = GDB.StartTransaction(false))
                {
                    try
                    {
                        DB.ArchiwizujUsunieteTowary(tr, hash, arcStat);
                        tr.Commit();
                    }
                    catch (Exception ex)
                    {
                        tr.Rollback();
                        L.Error("W czasie archiwizacji towarów wystąpił błąd: " + ex.Message);
                        throw;
                    }
                }
            }

            arcStat.LogSummary();
        }

        /// <summary>
        /// Same single-transaction pattern as warehouses, gated by ImpZdjecTowarow, with no
        /// before/after procedure.
        /// </summary>
        public virtual void ImportujZdjeciaIOpisyTowarow()
        {
            if (string.IsNullOrWhiteSpace(ZdjeciaIOpisyTowaruSQL))
            {
                return;
            }
            if (!opcjegimp.ImpZdjecTowarow)
            {
                return;
            }

            var importStat = new ImportStat("ZD", "Zdjęcia i opisy towarów", L, false, BZMOFF);
            if (FKDB.GetDataTable(ZdjeciaIOpisyTowaruSQL, out var t) > 0)
            {
                using (var tr = GDB.StartTransaction(false))
                {
                    try
                    {
                        foreach (DataRow dataRow in t.Rows)
                        {
                            OnImportujZdjecieIOpisTowaru(tr, dataRow, importStat);
                        }

                        tr.Commit();
                    }
                    catch (Exception ex)
                    {
                        tr.Rollback();
                        L.Error("W czasie przetwarzania zdjęć i opisów wystąpił błąd: " + ex.Message);
                        throw;
                    }
                }
            }

            importStat.LogSummary();
        }

        /// <summary>
        /// Stage 2. Imports stock rows and, in the same transaction, calls UsunStanyMagazynowe with
        /// the ids the handler reported and the target warehouse list, so imports and removals
        /// commit or roll back together.
        /// </summary>
        public void ImportujStanyMagazynowe()
        {
            if (string.IsNullOrWhiteSpace(StanyMagazynoweSQL))
            {
                return;
            }
            if (!opcjegimp.ImportStanyM)
            {
                return;
            }

            if (!BeforeImport(2))
            {
                return;
            }

            var importStat = new MagStat("SM", "Stany magazynowe", L, false, BZMOFF);
            // If the source returns no rows, UsunStanyMagazynowe is never called, so existing
            // stock is left as is rather than cleared.
            if (FKDB.GetDataTable(StanyMagazynoweSQL, out var t) > 0)
            {
                using (var tr = GDB.StartTransaction(false))
                {
                    try
                    {
                        var hash = new HashSet<int>();
                        foreach (DataRow dataRow in t.Rows)
                        {
                            var id = OnImportujStanMagazynowy(tr, dataRow, importStat);
                            if (id > 0)
                            {
                                hash.Add(id);
                            }
                        }

                        DB.UsunStanyMagazynowe(tr, hash, importStat, IdMagazynowMilaFen);
                        tr.Commit();
                    }
                    catch (Exception ex)
                    {
                        tr.Rollback();
                        L.Error("W czasie przetwarzania stanów magazynowych wystąpił błąd: " + ex.Message);
                        throw;
                    }
                }
            }

            importStat.LogSummary();
            AfterImport(2);
        }

        /// <summary>
        /// Mirrors ImportujTowary with stage 4, except that the threshold is aId &lt;= 0. An aId of
        /// 0 runs the bulk import here, while for products 0 means a single-record lookup. On a
        /// cache miss result becomes 0, as there.
        /// </summary>
        public int ImportujKontrahentow(int aId = -1, IDbTransaction trans = null)
        {
            int result = -1;
            if (string.IsNullOrWhiteSpace(KontrahenciSQL(aId)))
            {
                return result;
            }
            if (!opcjegimp.ImpKontrahenci && aId <= 0)
            {
                return result;
            }

            if (aId <= 0)
            {
                if (!BeforeImport(4, trans))
                {
                    return -1;
                }
            }
            else
            {
                if (KontrahenciIdx.TryGetValue(aId, out result))
                {
                    return result;
                }
            }

            var importStat = new ImportStatKontrahentow("KH", "Kontrahenci", L, aId > 0, BZMOFF);
            if (FKDB.GetDataTable(KontrahenciSQL(aId), out var t) > 0)
            {
                using (var tr = trans == null ? GDB.StartTransaction(false) : null)
                {
                    try
                    {
                        foreach (DataRow dataRow in t.Rows)
                        {
                            result = OnImportujKontrahenta(tr ?? trans, dataRow, importStat);
                        }

                        tr?.Commit();
                    }
                    catch (Exception ex)
                    {
                        tr?.Rollback();
                        L.Error("W czasie przetwarzania kontrahentów wystąpił błąd: " + ex.Message);
                        throw;
                    }
                }
            }

            importStat.LogSummary();

            if (aId <= 0)
            {
                AfterImport(4);
            }

            return result;
        }

        /// <summary>
        /// Same as product archiving, gated by ArcKontrahentow, but passes the source id set
        /// exactly as read.
        /// </summary>
        public virtual void ArchiwizujUsunietychKontrahentow()
        {
            if (string.IsNullOrWhiteSpace(KontrahenciIdSQL))
            {
                return;
            }
            if (!opcjegimp.ArcKontrahentow)
            {
                return;
            }

            var arcStat = new ArcStat("AK", "Archiwizacja kontrahentów", L, false, BZMOFF);
            if (FKDB.GetHashSet<int>(KontrahenciIdSQL, out var hash) >= 0)
            {
                using (var tr = GDB.StartTransaction(false))
                {
                    try
                    {
                        DB.ArchiwizujUsunietychKontrahentow(tr, hash, arcStat);
                        tr.Commit();
                    }
                    catch (Exception ex)
                    {
                        tr.Rollback();
                        L.Error("W czasie archiwizacji kontrahentów wystąpił błąd: " + ex.Message);
                        throw;
                    }
                }
            }

            arcStat.LogSummary();
        }

        /// <summary>
        /// Gated only by ImpFakturyS, with no SQL check and no transaction opened here. The count
        /// returned by DB is logged with Polish plural forms through Odmien.
        /// </summary>
        public void UsunFakturyUsunietychKontrahentow()
        {
            if (!opcjegimp.ImpFakturyS)
            {
                return;
            }

            L.Info("Usuwanie faktur usuniętych kontrahentów ...");

            var i = DB.UsunFakturyUsunietychKontrahentow();

            L.Info("Usunięto " + i.Odmien("fakturę", "faktury", "faktur", true));
        }

        /// <summary>
        /// Loads a map from document id to decimal sum into WplatyIdx. The count is logged only
        /// when it is positive.
        /// </summary>
        public void PobierzWplaty()
        {
            if (string.IsNullOrWhiteSpace(SumaWplatSQL))
            {
                return;
            }
            if (!opcjegimp.ImpFakturyS)
            {
                return;
            }

            L.Info("Pobieranie wpłat do faktur ...");
            if (FKDB.GetDictionary(SumaWplatSQL, out WplatyIdx) > 0)
            {
                L.Info($"Pobrano wpłaty ({WplatyIdx.Count}) dla dokumentów");
            }

            L.Info("");
        }

        /// <summary>
        /// Stage 6: invoice headers. The source query gets konfimport.ImportOd() as the IMPORTOD
        /// parameter.
        /// </summary>
        public void ImportujFaktury()
        {
            if (FakturySQL.IsEmpty())
            {
                return;
            }
            if (!opcjegimp.ImpFakturyS)
            {
                return;
            }

            if (!BeforeImport(6))
            {
                return;
            }

            var importStat = new ImportStat2("FH", "Faktury", L, false, BZMOFF);
            if (FKDB.GetDataTable(FakturySQL, out var t, FKDB.P("IMPORTOD", konfimport.ImportOd())) > 0)
            {
                using (var tr = GDB.StartTransaction(false))
                {
                    try
                    {
                        foreach (DataRow dataRow in t.Rows)
                        {
                            OnImportujFakture(tr, dataRow, importStat);
                        }

                        tr.Commit();
                    }
                    catch (Exception ex)
                    {
                        tr.Rollback();
                        L.Error("W czasie przetwarzania faktur wystąpił błąd: " + ex.Message);
                        throw;
                    }
                }
            }

            importStat.LogSummary();

            AfterImport(6);
        }

        /// <summary>
        /// Stage 7 runs in its own transaction after the headers have been committed. A failure
        /// here rolls back only the positions and leaves the imported headers in place.
        /// </summary>
        public void ImportujFakturyPozycje()
        {
            if (FakturyPozycjeSQL.IsEmpty())
            {
                return;
            }
            if (!opcjegimp.ImpFakturyS)
            {
                return;
            }

            if (!BeforeImport(7))
            {
                return;
            }

            var importStat = new ImportStat2("FD", "Pozycje faktur", L, false, BZMOFF);
            if (FKDB.GetDataTable(FakturyPozycjeSQL, out var t, FKDB.P("IMPORTOD", konfimport.ImportOd())) > 0)
            {
                using (var tr = GDB.StartTransaction(false))
                {
                    try
                    {
                        foreach (DataRow dataRow in t.Rows)
                        {
                            OnImportujFakturyPozycja(tr, dataRow, importStat);
                        }

                        tr.Commit();
                    }
                    catch (Exception ex)
                    {
                        tr.Rollback();
                        L.Error("W czasie przetwarzania pozycji faktur wystąpił błąd: " + ex.Message);
                        throw;
                    }
                }
            }

            importStat.LogSummary();

            AfterImport(7);
        }

        /// <summary>
        /// Stage 8: invoice payments, with the same IMPORTOD parameter and its own transaction.
        /// </summary>
        public void ImportujFakturyWplaty()
        {
            if (FakturyWplatySQL.IsEmpty())
            {
                return;
            }
            if (!opcjegimp.ImpFakturyS)
            {
                return;
            }

            if (!BeforeImport(8))
            {
                return;
            }

            var importStat = new ImportStat2("FW", "Wpłaty", L, false, BZMOFF);
            if (FKDB.GetDataTable(FakturyWplatySQL, out var t, FKDB.P("IMPORTOD", konfimport.ImportOd())) > 0)
            {
                using (var tr = GDB.StartTransaction(false))
                {
                    try
                    {
                        foreach (DataRow dataRow in t.Rows)
                        {
                            OnImportujFakturyWplata(tr, dataRow, importStat);
                        }

                        tr.Commit();
                    }
                    catch (Exception ex)
                    {
                        tr.Rollback();
                        L.Error("W czasie przetwarzania wpłat do faktur wystąpił błąd: " + ex.Message);
                        throw;
                    }
                }
            }

            importStat.LogSummary();

            AfterImport(8);
        }

        /// <summary>
        /// Passes the set of invoice ids present in the source to DB.UsunUsunieteFaktury. As with
        /// archiving, an empty set still reaches DB and only a negative return skips it.
        /// </summary>
        public void UsunUsunieteFaktury()
        {
            if (FakturyIdSQL.IsEmpty())
            {
                return;
            }
            if (!opcjegimp.ImpFakturyS)
            {
                return;
            }

            var delStat = new DelStat("UF", "Usuwanie faktur", L, false, BZMOFF);
            if (FKDB.GetHashSet<int>(FakturyIdSQL, out var hash) >= 0)
            {
                using (var tr = GDB.StartTransaction(false))
                {
                    try
                    {
                        DB.UsunUsunieteFaktury(tr, hash, delStat);
                        tr.Commit();
                    }
                    catch (Exception ex)
                    {
                        tr.Rollback();
                        L.Error("W czasie usuwania usuniętych faktur wystąpił błąd: " + ex.Message);
                        throw;
                    }
                }
            }

            delStat.LogSummary();
        }

        /// <summary>
        /// Stage 9: warehouse document headers, gated by ImportDokMag rather than an invoice
        /// option.
        /// </summary>
        public void ImportujDokumentyMagazynowe()
        {
            if (DokumentyMagazynoweSQL.IsEmpty())
            {
                return;
            }
            if (!opcjegimp.ImportDokMag)
            {
                return;
            }

            if (!BeforeImport(9))
            {
                return;
            }

            var importStat = new ImportStatDokumentowMagazynowych("MH", "Dokumenty magazynowe", L, false, BZMOFF);
            if (FKDB.GetDataTable(DokumentyMagazynoweSQL, out var t, FKDB.P("IMPORTOD", konfimport.ImportOd())) > 0)
            {
                using (var tr = GDB.StartTransaction(false))
                {
                    try
                    {
                        foreach (DataRow dataRow in t.Rows)
                        {
                            OnImportujDokumentMagazynowy(tr, dataRow, importStat);
                        }

                        tr.Commit();
                    }
                    catch (Exception ex)
                    {
                        tr.Rollback();
                        L.Error("W czasie przetwarzania dokumentów magazynowych wystąpił błąd: " + ex.Message);
                        throw;
                    }
                }
            }

            importStat.LogSummary();

            AfterImport(9);
        }

        /// <summary>
        /// Stage 10: warehouse document positions, committed separately from the headers of stage
        /// 9.
        /// </summary>
        public void ImportujDokumentyMagazynowePozycje()
        {
            if (DokumentyMagazynowePozycjeSQL.IsEmpty())
            {
                return;
            }
            if (!opcjegimp.ImportDokMag)
            {
                return;
            }

            if (!BeforeImport(10))
            {
                return;
            }

            var importStat = new ImportStat2("MD", "Pozycje dokumentów magazynowych", L, false, BZMOFF);
            if (FKDB.GetDataTable(DokumentyMagazynowePozycjeSQL, out var t, FKDB.P("IMPORTOD", konfimport.ImportOd())) >
                0)
            {
                using (var tr = GDB.StartTransaction(false))
                {
                    try
                    {
                        foreach (DataRow dataRow in t.Rows)
                        {
                            OnImportujDokumentyMagazynowePozycja(tr, dataRow, importStat);
                        }

                        tr.Commit();
                    }
                    catch (Exception ex)
                    {
                        tr.Rollback();
                        L.Error("W czasie przetwarzania pozycji dokumentów magazynowych wystąpił błąd: " + ex.Message);
                        throw;
                    }
                }
            }

            importStat.LogSummary();

            AfterImport(10);
        }

        /// <summary>
        /// Unlike invoices, the ids here are read as strings, and
        /// DB.UsunUsunieteDokumentyMagazynowe receives that string set.
        /// </summary>
        public void UsunUsunieteDokumentyMagazynowe()
        {
            if (DokumentyMagazynoweIdSQL.IsEmpty())
            {
                return;
            }
            if (!opcjegimp.ImportDokMag)
            {
                return;
            }

            var delStat = new DelStat("UM", "Usuwanie dokumentów magazynowych", L, false, BZMOFF);
            if (FKDB.GetHashSet<string>(DokumentyMagazynoweIdSQL, out var hash) >= 0)
            {
                using (var tr = GDB.StartTransaction(false))
                {
                    try
                    {
                        DB.UsunUsunieteDokumentyMagazynowe(tr, hash, delStat);
                        tr.Commit();
                    }
                    catch (Exception ex)
                    {
                        tr.Rollback();
                        L.Error("W czasie usuwania usuniętych dokumentów magazynowych wystąpił błąd: " + ex.Message);
                        throw;
                    }
                }
            }

            delStat.LogSummary();
        }

        /// <summary>
        /// Source queries supplied by the subclass. A blank or empty text disables the matching
        /// stage. TowarySQL and KontrahenciSQL take the requested id, which is -1 for the default
        /// bulk call.
        /// </summary>
        public abstract string MagazynySQL { get; }
        public abstract string TowarySQL(int id);
        public abstract string TowaryIdSQL { get; }
        public abstract string StanyMagazynoweSQL { get; }
        public abstract string ZdjeciaIOpisyTowaruSQL { get; }
        public abstract string KontrahenciSQL(int id);
        public abstract string KontrahenciIdSQL { get; }
        public abstract string SumaWplatSQL { get; }
        public abstract string FakturySQL { get; }
        public abstract string FakturyPozycjeSQL { get; }
        public abstract string FakturyWplatySQL { get; }
        public abstract string FakturyIdSQL { get; }
        public abstract string DokumentyMagazynoweSQL { get; }
        public abstract string DokumentyMagazynowePozycjeSQL { get; }
        public abstract string DokumentyMagazynoweIdSQL { get; }
    }
}
