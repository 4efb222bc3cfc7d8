using System.Text;
using ZalleVia;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MilaFen.Tests;

/// <summary>
/// Połączenie z bazą stand-in MilaFen (stubs/up) tak, jak łączy się JalmeTiaApp
/// </summary>
static class Baza
{
    /// <summary>
    /// Makes code-page encodings such as Windows-1250 available, which .NET leaves out by default.
    /// </summary>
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

/// <summary>
/// Uruchamia zbudowany program (część repozytorium) z przełącznikami, tak jak robi to CRM
/// </summary>
static class Program
{
    public static readonly string Root = FindRoot();

    static string FindRoot()
    {
        var d = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "MilaFen.slnx")))
            d = Path.GetDirectoryName(d)!;
        return d;
    }

    public static (int ExitCode, string Output) Uruchom(string czesc, string nazwa, params string[] args)
    {
        // Release is chosen only if the test's own output path contains /Release/, otherwise
        // Debug; the program is then looked up at <Root>/<czesc>/bin/<config>/net10.0/<nazwa>.dll.
        var konfiguracja = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
        var psi = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(Root, czesc, "bin", konfiguracja, "net10.0", nazwa + ".dll"));
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        using var p = System.Diagnostics.Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output + err.Result);
    }
}
