using ZalleVia.Entities;
using ZalleVia.Interfaces;

namespace ZalleVia;

/// <summary>
/// Bazowa klasa konektorów systemów zewnętrznych (FK/ERP), do których eksportują programy MilaFenEksportApp
/// </summary>
public abstract class FKConnector : IFKConnector
{
    public abstract string SystemOut { get; }

    public Ekspkonf Ekspkonf { get; set; }

    public Konfimport Konfimport { get; set; }

    public ILogger L { get; set; }

    public MilaFenDb DB { get; set; }

    public abstract bool Connect();

    public virtual void OnAfterConnect()
    {
    }

    public abstract void Disconnect();

    /// <summary>
    /// Test konektora (tryb -test): połączenie i logowanie wykonał już Connect
    /// </summary>
    public virtual void OnTest()
    {
        // L is optional; when it is null nothing is logged.
        L?.Info($"Test połączenia z {SystemOut} (baza {Ekspkonf?.Serwer}, operator {Ekspkonf?.Login}): OK");
    }
}
