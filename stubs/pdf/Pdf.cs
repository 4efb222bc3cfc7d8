// Zapis wydruków stand-inów (stubs/cdn_api: ERP XL, stubs/enova: enova365) do pliku PDF 1.4: strony z wierszami tekstu
// (czcionka Courier, polskie znaki przez kodowanie /Differences). Plik dołączany do projektów stand-inów.
using System.Text;

namespace Stubs;

static class Pdf
{
    const string Polskie = "ĄĆĘŁŃŚŹŻąćęłńśźż";
    const string Glify = "/Aogonek /Cacute /Eogonek /Lslash /Nacute /Sacute /Zacute /Zdotaccent /aogonek /cacute /eogonek /lslash /nacute /sacute /zacute /zdotaccent";

    static string Tekst(string s) => new(s.Select(c => Polskie.IndexOf(c) is var i and >= 0 ? (char)(128 + i) : c > 255 ? '?' : c)
        .SelectMany(c => c is '(' or ')' or '\\' ? new[] { '\\', c } : new[] { c }).ToArray());

    public static void Zapisz(string plik, List<List<string>> strony)
    {
        var obiekty = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "",
            $"<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding << /Type /Encoding /BaseEncoding /WinAnsiEncoding /Differences [128 {Glify}] >> >>" };
        var kids = new List<string>();
        foreach (var linie in strony)
        {
            var tresc = "BT /F1 9 Tf 12 TL 40 800 Td " + string.Join(" T* ", linie.Select(i => $"({Tekst(i)}) Tj")) + " ET";
            obiekty.Add($"<< /Length {tresc.Length} >>\nstream\n{tresc}\nendstream");
            obiekty.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {obiekty.Count} 0 R >>");
            kids.Add($"{obiekty.Count} 0 R");
        }
        obiekty[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {kids.Count} >>";
        var pdf = new StringBuilder("%PDF-1.4\n");
        var pozycje = new List<int>();
        foreach (var (o, i) in obiekty.Select((o, i) => (o, i + 1)))
        {
            pozycje.Add(pdf.Length);
            pdf.Append($"{i} 0 obj\n{o}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {obiekty.Count + 1}\n0000000000 65535 f \n");
        pozycje.ForEach(p => pdf.Append($"{p:D10} 00000 n \n"));
        pdf.Append($"trailer\n<< /Size {obiekty.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        File.WriteAllBytes(plik, Encoding.Latin1.GetBytes(pdf.ToString()));
    }
}
