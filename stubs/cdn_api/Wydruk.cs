// Stand-in biblioteki cdn_api20240.net (API Comarch ERP XL): wydruk dokumentu (XLWykonajPodanyWydruk) do pliku PDF 1.4
// z tekstem faktury (czcionka Courier, polskie znaki przez kodowanie /Differences).
using System.Globalization;
using System.Text;

namespace cdn_api;

static class Wydruk
{
    const string Polskie = "ĄĆĘŁŃŚŹŻąćęłńśźż";
    const string Glify = "/Aogonek /Cacute /Eogonek /Lslash /Nacute /Sacute /Zacute /Zdotaccent /aogonek /cacute /eogonek /lslash /nacute /sacute /zacute /zdotaccent";

    static string D(object clarion) => clarion is DBNull ? "" : cdn_api.Data(Convert.ToInt32(clarion)).ToString("yyyy-MM-dd");
    static string K(decimal d) => d.ToString("0.00", CultureInfo.InvariantCulture);

    // nagłówek: GIDNumer, numer, data, data sprzedaży, akronim, nazwa, NIP, dokument obcy, termin; pozycje: kod, nazwa, ilość, jm, cena, stawka
    public static List<string> Faktura(string wydruk, object[] n, List<object[]> pozycje)
    {
        var l = new List<string> { wydruk, "", $"Faktura sprzedaży {n[1]}", $"Data wystawienia: {D(n[2])}   Data sprzedaży: {D(n[3])}",
            $"Nabywca: {n[4]} {n[5]}", $"NIP: {n[6]}", $"Dokument obcy: {n[7]}   Termin płatności: {n[8]} dni", "",
            $"{"Lp",-3} {"Kod",-16} {"Nazwa",-26} {"Ilość",6}  {"J.m.",-6} {"Cena",9} {"Wartość",10}  VAT" };
        decimal netto = 0, vat = 0;
        foreach (var (p, i) in pozycje.Select((p, i) => (p, i + 1)))
        {
            var wartosc = Math.Round(Convert.ToDecimal(p[2]) * Convert.ToDecimal(p[4]), 2);
            netto += wartosc;
            vat += Math.Round(wartosc * (int.TryParse(Convert.ToString(p[5]), out var s) ? s : 0) / 100m, 2);
            l.Add($"{i,-3} {p[0],-16} {Convert.ToString(p[1]),-26} {Convert.ToDecimal(p[2]),6:0.##}  {p[3],-6} {K(Convert.ToDecimal(p[4])),9} {K(wartosc),10}  {p[5]}%");
        }
        l.AddRange(["", $"Razem netto: {K(netto)}   VAT: {K(vat)}   Brutto: {K(netto + vat)}"]);
        return l;
    }

    static string Tekst(string s) => new(s.Select(c => Polskie.IndexOf(c) is var i and >= 0 ? (char)(128 + i) : c > 255 ? '?' : c)
        .SelectMany(c => c is '(' or ')' or '\\' ? new[] { '\\', c } : new[] { c }).ToArray());

    public static void ZapiszPdf(string plik, List<List<string>> strony)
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
