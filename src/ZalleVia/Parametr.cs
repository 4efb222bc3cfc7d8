using System.Xml.Serialization;
namespace ZalleVia;

public class Parametr
{
    public string nazwa { get; set; }        //  nazwa zmiennej
    public int rodzaj { get; set; }          //  rodzaj danych zgodnie z typami w dll
    public object def { get; set; }          //  wartosc domyslna

    /// <summary>
    /// Allowed values of rodzaj.
    /// </summary>
    public const int pboolean = 0, pinteger = 1, pfloat = 2, pstring = 3, pblob = 4;
}
