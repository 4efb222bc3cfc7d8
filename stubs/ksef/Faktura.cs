// Part of the KSeF API 2.0 stand-in: an invoice file (FA(3) XML) held by the stand-in and the metadata that KSeF
// would report for it, computed from the file (numbers, parties, amounts, hash, KSeF number, dates).
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace KSeF;

sealed class Faktura
{
    public required byte[] Xml { get; init; }
    public required string Numer { get; init; }
    public required string Sprzedawca { get; init; }
    public required string? Nabywca { get; init; }
    public required List<string> Trzeci { get; init; }
    public required DateTime Zapis { get; init; }
    public required object Metadane { get; init; }

    public static IEnumerable<Faktura> Wczytaj(string katalog) =>
        Directory.GetFiles(katalog, "*.xml").Order().Select(p => Z(File.ReadAllBytes(p)));

    // Ścieżka bez przestrzeni nazw: "Fa/P_1" -> "*[local-name()='Fa']/*[local-name()='P_1']"
    static string T(XmlNode? n, string sciezka) =>
        n?.SelectSingleNode(string.Join("/", sciezka.Split('/').Select(s => $"*[local-name()='{s}']")))?.InnerText ?? "";

    static decimal Kwota(XmlNode fa, string pole) => decimal.Parse(T(fa, pole) is { Length: > 0 } s ? s : "0", CultureInfo.InvariantCulture);

    static (string Typ, string? Wartosc) Identyfikator(XmlNode? dane) =>
        T(dane, "NIP") is { Length: > 0 } nip ? ("Nip", nip)
        : T(dane, "IDWew") is { Length: > 0 } wew ? ("InternalId", wew)
        : T(dane, "NrVatUE") is { Length: > 0 } ue ? ("VatUe", T(dane, "KodUE") + ue)
        : T(dane, "NrID") is { Length: > 0 } inny ? ("Other", inny)
        : ("None", null);

    static Faktura Z(byte[] xml)
    {
        var d = new XmlDocument();
        d.Load(new MemoryStream(xml));
        var f = d.DocumentElement!;
        var fa = f.SelectSingleNode("*[local-name()='Fa']")!;
        var sprzedawca = T(f, "Podmiot1/DaneIdentyfikacyjne/NIP");
        var nabywca = Identyfikator(f.SelectSingleNode("*[local-name()='Podmiot2']/*[local-name()='DaneIdentyfikacyjne']"));
        var trzeci = f.SelectNodes("*[local-name()='Podmiot3']")!.Cast<XmlNode>().Select(p => new
        {
            Id = Identyfikator(p.SelectSingleNode("*[local-name()='DaneIdentyfikacyjne']")),
            Nazwa = T(p, "DaneIdentyfikacyjne/Nazwa"),
            Rola = int.Parse(T(p, "Rola") is { Length: > 0 } r ? r : "0"),
        }).ToList();

        var wystawienie = DateTime.Parse(T(f, "Naglowek/DataWytworzeniaFa"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
        // Acquisition and permanent-storage times are DataWytworzeniaFa plus one and two seconds,
        // not the moments KSeF actually receives and stores an invoice, so a given file always
        // gets the same dates and, with its SHA-256 hash, the same KSeF number.
        var przyjecie = wystawienie.AddSeconds(1);
        var zapis = wystawienie.AddSeconds(2);
        var skrot = SHA256.HashData(xml);
        var numer = $"{sprzedawca}-{przyjecie:yyyyMMdd}-{Convert.ToHexString(skrot, 0, 6)}";
        numer += "-" + Crc8(numer).ToString("X2");
        var pola = fa.ChildNodes.Cast<XmlNode>().Select(n => n.LocalName).ToList();
        var formularz = f.SelectSingleNode("*[local-name()='Naglowek']/*[local-name()='KodFormularza']")!;

        // invoicingMode is always Online here, whereas KSeF reports the mode each invoice was sent
        // in.
        return new Faktura
        {
            Xml = xml,
            Numer = numer,
            Sprzedawca = sprzedawca,
            Nabywca = nabywca.Typ == "Nip" ? nabywca.Wartosc : null,
            Trzeci = trzeci.Where(t => t.Id.Typ == "Nip").Select(t => t.Id.Wartosc!).ToList(),
            Zapis = zapis,
            Metadane = new
            {
                ksefNumber = numer,
                invoiceNumber = T(fa, "P_2"),
                issueDate = T(fa, "P_1"),
                invoicingDate = wystawienie,
                acquisitionDate = przyjecie,
                permanentStorageDate = zapis,
                seller = new { nip = sprzedawca, name = T(f, "Podmiot1/DaneIdentyfikacyjne/Nazwa") },
                buyer = new
                {
                    identifier = new { type = nabywca.Typ, value = nabywca.Wartosc },
                    name = T(f, "Podmiot2/DaneIdentyfikacyjne/Nazwa") is { Length: > 0 } n ? n : null
                },
                netAmount = pola.Where(p => p.StartsWith("P_13_")).Sum(p => Kwota(fa, p)),
                grossAmount = Kwota(fa, "P_15"),
                vatAmount = pola.Where(p => p is "P_14_1" or "P_14_2" or "P_14_3" or "P_14_4" or "P_14_5").Sum(p => Kwota(fa, p)),
                currency = T(fa, "KodWaluty"),
                invoicingMode = "Online",
                invoiceType = string.Concat(T(fa, "RodzajFaktury").Split('_').Select(s => s[..1] + s[1..].ToLowerInvariant())),
                formCode = new { systemCode = formularz.Attributes!["kodSystemowy"]?.Value, schemaVersion = formularz.Attributes["wersjaSchemy"]?.Value, value = formularz.InnerText },
                isSelfInvoicing = T(fa, "Adnotacje/P_17") == "1",
                hasAttachment = f.SelectSingleNode("*[local-name()='Zalacznik']") != null,
                invoiceHash = Convert.ToBase64String(skrot),
                thirdSubjects = trzeci.Count == 0 ? null : trzeci.Select(t => new
                {
                    identifier = new { type = t.Id.Typ, value = t.Id.Wartosc },
                    name = t.Nazwa.Length > 0 ? t.Nazwa : null,
                    role = t.Rola
                })
            }
        };
    }

    // Suma kontrolna numeru KSeF: CRC-8 (wielomian 0x07) z pozostałej części numeru
    static byte Crc8(string s)
    {
        byte crc = 0;
        foreach (var b in Encoding.ASCII.GetBytes(s))
        {
            crc ^= b;
            for (var i = 0; i < 8; i++)
                crc = (byte)((crc & 0x80) != 0 ? (crc << 1) ^ 0x07 : crc << 1);
        }
        return crc;
    }
}
