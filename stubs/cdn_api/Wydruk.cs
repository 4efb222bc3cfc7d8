// Stand-in biblioteki cdn_api20240.net (API Comarch ERP XL): wydruk dokumentu (XLWykonajPodanyWydruk) - tekst faktury
// zapisywany do pliku PDF przez Pdf.Zapisz (stubs/pdf).
using System.Globalization;

namespace cdn_api;

static class Wydruk
{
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
}
