using System.Text;
using ZalleVia;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MilaFen.Tests;

/// <summary>
/// Połączenie z bazą stand-in MilaFen (stubs/up) tak, jak łączy się JalmeTiaApp
/// </summary>
static class Baza
{
    static Baza() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public static MilaFenDb MilaFen()
    {
        var db = new MilaFenDb { Host = "127.0.0.1", Name = "milafen" };
        Assert.True(db.Connect());
        db.SwitchToSysdba();
        Assert.True(db.Connect());
        return db;
    }
}
