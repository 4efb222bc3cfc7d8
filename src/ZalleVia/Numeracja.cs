/*
 * Builds correspondence numbers (table id 26) from the C_KNF_NUMERACJA_KORESPONDENCJI template by
 * passing it through StringReplacer, with this object acting as the keyword callback. When the
 * template uses $NR$ and the result no longer contains it, the number is rebuilt until no
 * undeleted KORESPONDENCJADZIENNIK row has it. Each rebuild draws a fresh value from the
 * NR_KORESPONDENCJI generator. Any other table id yields an empty string.
 */
using System;
using System.Data;
using FirebirdSql.Data.FirebirdClient;
using ZalleVia.Interfaces;
using static ZalleVia.Consts;

namespace ZalleVia;
public class Numeracja : ISRFunction
{
    public MilaFenDb _db;
    public Parametry _P;

    public Numeracja(MilaFenDb db, Parametry P)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _P = P ?? throw new ArgumentNullException(nameof(P));

    }

    public string PobierzNumer(int aTableId, IDbTransaction t)
    {
        string normalnyNumer = "";
        if (aTableId == 26)
        {
            string numeracja = (string)_P.GetValue(t, "C_KNF_NUMERACJA_KORESPONDENCJI");
            StringReplacer sr = new StringReplacer(StringReplacer.C_SR_KORESPONDENCJA_NUMER_INFO, StringReplacer.C_SR_DEFAULT_INFO);
            normalnyNumer = sr.ReplaceKeywords(numeracja, this, aTableId, t);
            if (numeracja.Contains("$NR$") && !normalnyNumer.Contains("$NR$"))
            {
                // Each ReplaceKeywords call draws a new generator value for $NR$, so the loop
                // moves forward until it reaches an unused number.
                while (_db.GetScalar<int>("SELECT 1 FROM KORESPONDENCJADZIENNIK WHERE NR=@NR AND USUNIETY = 0", t, 0, new FbParameter("@NR", normalnyNumer)) == 1)
                {
                    normalnyNumer = sr.ReplaceKeywords(numeracja, this, aTableId, t);
                }
            }
        }
        return normalnyNumer;
    }

    /// <summary>
    /// Returning aKeyword means "no value" to ReplaceKeywords, while "" removes the keyword from
    /// the text.
    /// </summary>
    public string SRFunction(int aTableId, string aStr, string aKeyword, IDbTransaction t)
    {
        // Keywords absent from the text are answered with themselves, so no generator value is
        // consumed for them.
        if (!aStr.Contains(aKeyword)) return aKeyword;

        switch (aKeyword)
        {
            case StringReplacer.definicjeStalych.C_SR_SUFIX_BAZY:
                return (string)_P.GetValue(t, "C_KNF_REPLIKACJA_SUFIKS_BAZY", null, _db.GEN_ID("BAZA_NR", 0, t));
            case StringReplacer.definicjeStalych.C_SR_OPERATOR_INICJ:
                return "";
            case StringReplacer.definicjeStalych.C_SR_OPERATOR_DANE:
                return (string)_P.GetValue(t, "C_KNF_WYDRUKI_DANE_OPERATORA", -1, null);
        }

        if (aTableId == 26)
        {
            switch (aKeyword)
            {
                case StringReplacer.definicjeStalych.C_SR_K_NR:
                    // Advances the generator by 1, using one correspondence number per call.
                    return _db.GEN_ID("NR_KORESPONDENCJI", 1, t).ToString();
                case StringReplacer.definicjeStalych.C_SR_K_LP:
                    return "";
            }
        }
        return aKeyword;
    }
}
