// Stand-in for the NuGet package Net.Codecrete.QrCodeGenerator (not served by our registry).
// Exposes only the members our code calls and hands the real work on to the QRCoder package.
using System.Globalization;
using System.Text;
using QRCoder;

namespace Net.Codecrete.QrCodeGenerator;

public sealed class QrCode
{
    /// <summary>Error-correction level.</summary>
    public enum Ecc { Low, Medium, Quartile, High }

    private readonly QRCodeData _data;

    private QrCode(QRCodeData data) => _data = data;

    public static QrCode EncodeText(string text, Ecc ecl)
    {
        var level = ecl switch
        {
            Ecc.Low => QRCodeGenerator.ECCLevel.L,
            Ecc.Medium => QRCodeGenerator.ECCLevel.M,
            Ecc.Quartile => QRCodeGenerator.ECCLevel.Q,
            _ => QRCodeGenerator.ECCLevel.H,
        };
        return new QrCode(QRCodeGenerator.GenerateQrCode(text, level));
    }

    /// <summary>SVG document of the code; <paramref name="border"/> is the quiet zone in modules.</summary>
    public string ToSvgString(int border)
    {
        if (border < 0) throw new ArgumentOutOfRangeException(nameof(border));
        // QRCodeData already contains a 4-module quiet zone; take the bare symbol only.
        const int q = 4;
        var size = _data.ModuleMatrix.Count - 2 * q;
        var dim = (size + 2 * border).ToString(CultureInfo.InvariantCulture);
        var path = new StringBuilder();
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
                if (_data.ModuleMatrix[y + q][x + q])
                    path.Append(CultureInfo.InvariantCulture, $"M{x + border},{y + border}h1v1h-1z");
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
            + "<!DOCTYPE svg PUBLIC \"-//W3C//DTD SVG 1.1//EN\" \"http://www.w3.org/Graphics/SVG/1.1/DTD/svg11.dtd\">\n"
            + $"<svg xmlns=\"http://www.w3.org/2000/svg\" version=\"1.1\" viewBox=\"0 0 {dim} {dim}\" stroke=\"none\">\n"
            + "\t<rect width=\"100%\" height=\"100%\" fill=\"#FFFFFF\"/>\n"
            + $"\t<path d=\"{path}\" fill=\"#000000\"/>\n"
            + "</svg>\n";
    }
}
