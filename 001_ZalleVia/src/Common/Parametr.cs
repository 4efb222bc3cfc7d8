using System.Xml.Serialization;
namespace ZalleVia;

public class Parametr
{
    public string nazwa { get; set; }        //  nazwa zmiennej
    public int rodzaj { get; set; }          //  rodzaj danych zgodnie z typami w dll
    public object def { get; set; }          //  wartosc domyslna
}
