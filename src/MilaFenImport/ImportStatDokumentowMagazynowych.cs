/*
 * Counts import outcomes by action code and writes one semicolon-separated Debug line per record,
 * tagged with the category and the raw code (DOD0, AKT2, AKT3, BZM1, or ERR plus any other code).
 */
namespace MilaFenImport
{
    using ZalleVia.Interfaces;

    public class ImportStatDokumentowMagazynowych : ImportStat
    {
        public ImportStatDokumentowMagazynowych(string prefix, string name, ILogger L, bool silent = false, bool bzmoff = false) : base(prefix, name, L, silent, bzmoff)
        {
        }

        /// <summary>
        /// Each call raises cnt by one and exactly one of dod, akt, bzm or err; with a null L only
        /// the counters change.
        /// </summary>
        public override void Add(int oAkcja, int oId, int fkId, string fkName, int oTableId = -1)
        {
            cnt += 1;
            switch (oAkcja)
            {
                case 0:
                    this.L?.Debug($" {this.prefix};DOD{oAkcja};{fkId};{fkName};{oId};{(oTableId > 0 && oId > 0 ? $"milafen://{oTableId}/{oId}" : "")}");
                    dod++;
                    break;
                case 2:
                case 3:
                    this.L?.Debug($" {this.prefix};AKT{oAkcja};{fkId};{fkName};{oId};{(oTableId > 0 && oId > 0 ? $"milafen://{oTableId}/{oId}" : "")}");
                    akt++;
                    break;
                case 1:
                    // bzmoff only silences the log line; bzm is still counted below.
                    if (!this.bzmoff)
                        this.L?.Debug($" {this.prefix};BZM{oAkcja};{fkId};{fkName};{oId};{(oTableId > 0 && oId > 0 ? $"milafen://{oTableId}/{oId}" : "")}");
                    bzm++;
                    break;
                default:
                    this.L?.Debug($" {this.prefix};ERR{oAkcja};{fkId};{fkName};{oId};{(oTableId > 0 && oId > 0 ? $"milafen://{oTableId}/{oId}" : "")}");
                    err++;
                    break;
            }
        }
    }
}
