/*
 * Counts and logs the per-row outcomes of import, archive and delete passes. A Stat subclass is
 * created at the start of a pass and, unless silent, logs the pass name and a semicolon-separated
 * column header. Each processed row is reported through Add, which increments cnt and one outcome
 * counter and writes a Debug line in the header's column order. The caller ends the pass with
 * LogSummary, which logs the counters, the time elapsed since construction and a rows-per-second
 * rate.
 */
using ZalleVia.Interfaces;
using ZalleVia.Entities;
using System;

namespace MilaFenImport
{
    public abstract class Stat
    {
        protected string prefix = "";
        protected string name = "";
        /// <summary>
        /// Set when the object is created, so the reported time covers everything from construction
        /// to LogSummary.
        /// </summary>
        protected DateTime start = DateTime.Now;

        /// <summary>
        /// silent suppresses the name, header, summary and time lines, but the subclasses' Add
        /// methods still log rows.
        /// </summary>
        protected bool silent;
        protected int cnt;
        /// <summary>
        /// Every log call goes through L?., so a null logger turns logging off while the counting
        /// keeps working.
        /// </summary>
        protected ILogger L;
        /// <summary>
        /// bzmoff hides the per-row lines for unchanged rows, but those rows are still counted in
        /// bzm and cnt.
        /// </summary>
        protected bool bzmoff;

        protected abstract void DoLogHeader();
        protected abstract void DoLogSummary();

        /// <summary>
        /// The base constructor calls LogHeader, and so the subclass's DoLogHeader, before the
        /// subclass constructor body runs. The headers shown use only L, which is already set at
        /// that point.
        /// </summary>
        public Stat(string prefix, string name, ILogger L, bool silent = false, bool bzmoff = false)
        {
            this.prefix = prefix;
            this.name = name;
            this.silent = silent;
            this.L = L;
            this.bzmoff = bzmoff;
            if (!silent)
                L?.Debug($"{name} ...");

            LogHeader();
        }

        public void LogHeader() { if (!silent) DoLogHeader(); }
        /// <summary>
        /// Nothing here calls this automatically; the caller has to invoke it at the end of the
        /// pass.
        /// </summary>
        public void LogSummary() { if (!silent) { DoLogSummary(); DoLogTime(); } }

        private void DoLogTime()
        {
            // Example: 120 rows in 40 s logs "00:00:40 (3.0/s)". The hh format shows only the
            // hours part of the span, so a run longer than a day loses the whole days. A zero span
            // drops the rate.
            TimeSpan ts = DateTime.Now.Subtract(start);
            L?.Info($"Zakończono w czasie: {ts.ToString(@"hh\:mm\:ss")}{(ts.TotalSeconds > 0 ? $" ({(cnt / ts.TotalSeconds).ToString("0.0")}/s)" : "")}");
            L?.Info("");
        }

    }

    public class MagStat : Stat
    {
        public int dod = 0;
        public int akt = 0;
        public int bzm = 0;
        public int err = 0;
        public int del = 0;

        public MagStat(string prefix, string name, ILogger L, bool silent = false, bool bzmoff = false) : base(prefix, name, L, silent, bzmoff)
        {
        }

        protected override void DoLogHeader()
        {
            L?.Debug(" OB;ACTN;FK_ID;FK_TOW;FK_MAG;FK_ILOSC;MILAFEN_ID;MILAFEN_LINK");
        }

        /// <summary>
        /// Action codes here are 0 added, 2 updated, 1 unchanged and 3 deleted; any other value
        /// counts as an error. The milafen link is written only for a positive product id, and
        /// delete lines never carry one.
        /// </summary>
        public virtual void Add(int oAkcja, int fkId, string fkName, string fkMag, decimal fkIlosc, int oIdTowaru)
        {
            cnt++;

            switch (oAkcja)
            {
                case 0: L?.Debug($" {prefix};DOD{oAkcja};{fkId};{fkName};{fkMag};{fkIlosc};{oIdTowaru};{(oIdTowaru > 0 ? $@"milafen://{Module.Towar}/{oIdTowaru}" : "")}"); dod++; break;
                case 2: L?.Debug($" {prefix};AKT{oAkcja};{fkId};{fkName};{fkMag};{fkIlosc};{oIdTowaru};{(oIdTowaru > 0 ? $@"milafen://{Module.Towar}/{oIdTowaru}" : "")}"); akt++; break;
                case 1: if (!bzmoff) L?.Debug($" {prefix};BZM{oAkcja};{fkId};{fkName};{fkMag};{fkIlosc};{oIdTowaru};{(oIdTowaru > 0 ? $@"milafen://{Module.Towar}/{oIdTowaru}" : "")}"); bzm++; break;
                case 3: L?.Debug($" {prefix};DEL{oAkcja};{fkId};{fkName};{fkMag};{fkIlosc};{oIdTowaru};"); del++; break;
                default: L?.Debug($" {prefix};ERR{oAkcja};{fkId};{fkName};{fkMag};{fkIlosc};{oIdTowaru}"); err++; break;
            }

        }

        /// <summary>
        /// InfoOrError receives err &gt; 0, so the summary is flagged whenever any row failed.
        /// </summary>
        protected override void DoLogSummary()
        {
            L?.InfoOrError($"{name}: przetworzono {cnt}, dodano {dod}, zaaktualizowano {akt}, brak zmian {bzm}, usunięto {del}, błędy {err}", err > 0);
        }
    }

    public class ArcStat : Stat
    {

        public int arc = 0;
        public int bzm = 0;

        public ArcStat(string prefix, string name, ILogger L, bool silent = false, bool bzmoff = false) : base(prefix, name, L, silent, bzmoff)
        {
        }

        /// <summary>
        /// Each call counts the row as either archived or unchanged. The link needs both oTableId
        /// and oMilaFenId to be positive, so the -1 defaults leave it empty.
        /// </summary>
        public void Add(bool arc, int fkId, int oMilaFenId = -1, int oTableId = -1)
        {
            cnt++;
            if (arc) { L?.Debug($" {prefix};ARC;{fkId};{oMilaFenId};{((oTableId > 0 && oMilaFenId > 0) ? $@"milafen://{oTableId}/{oMilaFenId}" : "")}"); this.arc++; }
            else
            {
                if (!bzmoff) L?.Debug($" {prefix};BZM;{fkId};{oMilaFenId};{((oTableId > 0 && oMilaFenId > 0) ? $@"milafen://{oTableId}/{oMilaFenId}" : "")}");
                bzm++;
            }
        }

        protected override void DoLogSummary()
        {
            L?.Info($"{name}: przetworzono {cnt}, zaarchiwizowano {arc}, brak zmian {bzm}");
        }

        protected override void DoLogHeader()
        {
            L?.Debug(" OB;ACTN;FK_ID;MILAFEN_ID;MILAFEN_LINK");
        }

    }

    public class DelStat : Stat
    {

        public int del = 0;
        public int bzm = 0;

        public DelStat(string prefix, string name, ILogger L, bool silent = false, bool bzmoff = false) : base(prefix, name, L, silent, bzmoff)
        {
        }

        /// <summary>
        /// The int and string overloads differ only in the type of key written to the line.
        /// </summary>
        public void Add(bool del, int fkId, int oMilaFenId)
        {
            cnt++;
            if (del) { L?.Debug($" {prefix};DEL;{fkId};{oMilaFenId}"); this.del++; }
            else
            {
                if (!bzmoff) L?.Debug($" {prefix};BZM;{fkId};{oMilaFenId}");
                bzm++;
            }
        }

        public void Add(bool del, string fkId, int oMilaFenId)
        {
            cnt++;
            if (del) { L?.Debug($" {prefix};DEL;{fkId};{oMilaFenId}"); this.del++; }
            else
            {
                if (!bzmoff) L?.Debug($" {prefix};BZM;{fkId};{oMilaFenId}");
                bzm++;
            }
        }

        protected override void DoLogSummary()
        {
            L?.Info($"{name}: przetworzono {cnt}, usunięto {del}, brak zmian {bzm}");
        }

        protected override void DoLogHeader()
        {
            L?.Debug(" OB;ACTN;FK_ID;MILAFEN_ID");
        }
    }

    public class ImportStat : Stat
    {
        public int dod = 0;
        public int akt = 0;
        public int bzm = 0;
        public int err = 0;

        public ImportStat(string prefix, string name, ILogger L, bool silent = false, bool bzmoff = false) : base(prefix, name, L, silent, bzmoff)
        {
        }

        /// <summary>
        /// Codes here are 0 added, 1 updated and 2 unchanged; anything else counts as an error.
        /// MagStat and ImportStat2 swap 1 and 2.
        /// </summary>
        public virtual void Add(int oAkcja, int oId, int fkId, string fkName, int oTableId = -1)
        {
            cnt++;

            switch (oAkcja)
            {
                case 0: L?.Debug($" {prefix};DOD{oAkcja};{fkId};{fkName};{oId};{((oTableId > 0 && oId > 0) ? $@"milafen://{oTableId}/{oId}" : "")}"); dod++; break;
                case 1: L?.Debug($" {prefix};AKT{oAkcja};{fkId};{fkName};{oId};{((oTableId > 0 && oId > 0) ? $@"milafen://{oTableId}/{oId}" : "")}"); akt++; break;
                case 2: if (!bzmoff) L?.Debug($" {prefix};BZM{oAkcja};{fkId};{fkName};{oId};{((oTableId > 0 && oId > 0) ? $@"milafen://{oTableId}/{oId}" : "")}"); bzm++; break;
                default: L?.Debug($" {prefix};ERR{oAkcja};{fkId};{fkName};{oId};{((oTableId > 0 && oId > 0) ? $@"milafen://{oTableId}/{oId}" : "")}"); err++; break;
            }

        }

        protected override void DoLogHeader()
        {
            L?.Debug(" OB;ACTN;FK_ID;FK_NAME;MILAFEN_ID;MILAFEN_LINK");
        }

        protected override void DoLogSummary()
        {
            L?.InfoOrError($"{name}: przetworzono {cnt}, dodano {dod}, zaaktualizowano {akt}, brak zmian {bzm}, błędy {err}", err > 0);
        }
    }

    public class ImportStat2 : ImportStat
    {
        public ImportStat2(string prefix, string name, ILogger L, bool silent = false, bool bzmoff = false) : base(prefix, name, L, silent, bzmoff)
        {
        }

        /// <summary>
        /// Same as ImportStat.Add except that 1 means unchanged and 2 means updated, matching
        /// MagStat. Passing 2 therefore increments akt here but bzm in ImportStat.
        /// </summary>
        public override void Add(int oAkcja, int oId, int fkId, string fkName, int oTableId = -1)
        {
            cnt++;

            switch (oAkcja)
            {
                case 0: L?.Debug($" {prefix};DOD{oAkcja};{fkId};{fkName};{oId};{((oTableId > 0 && oId > 0) ? $@"milafen://{oTableId}/{oId}" : "")}"); dod++; break;
                case 2: L?.Debug($" {prefix};AKT{oAkcja};{fkId};{fkName};{oId};{((oTableId > 0 && oId > 0) ? $@"milafen://{oTableId}/{oId}" : "")}"); akt++; break;
                case 1: if (!bzmoff) L?.Debug($" {prefix};BZM{oAkcja};{fkId};{fkName};{oId};{((oTableId > 0 && oId > 0) ? $@"milafen://{oTableId}/{oId}" : "")}"); bzm++; break;
                default: L?.Debug($" {prefix};ERR{oAkcja};{fkId};{fkName};{oId};{((oTableId > 0 && oId > 0) ? $@"milafen://{oTableId}/{oId}" : "")}"); err++; break;
            }

        }
    }
}
