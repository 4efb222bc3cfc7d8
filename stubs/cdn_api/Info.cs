// Stand-in biblioteki cdn_api20240.net (API Comarch ERP XL): struktury *_20240 przekazywane do funkcji cdn_api
// z polami, które ustawia lub odczytuje ERPXLConnector (zob. Api.cs).
namespace cdn_api;

public class XLLoginInfo_20240
{
    public int Wersja, TrybWsadowy, Winieta, UtworzWlasnaSesje;
    public string ProgramID, Baza, OpeIdent, OpeHaslo, PlikLog;
}

public class XLPolaczenieInfo_20240
{
    public int Wersja;
    public string Serwer, Baza;
}

public class XLKomunikatInfo_20240
{
    public int Wersja, Blad, Funkcja, Ostrzezenie;
    public string OpisBledu;
}

public class XLKontrahentInfo_20240
{
    public int Wersja, GIDNumer;
    public string Akronim, Nazwa1, Nazwa2, Nazwa3, Ulica, Adres, KodP, Miasto, Wojewodztwo, Kraj, NipPrefiks, NipE, Regon,
        Telefon1, Telefon2, Fax, Telex, EMail, URL, Opis, OpiekunCzasStr, Rabat, GrupaSciezka;
    public int ExpoKraj, PlatnikVat, Status, Cena, TerminPlSpr, FormaPl, FormaPlZak, Typ, NieSprPodobnych;
}

public class XLTowarInfo_20240
{
    public int Wersja, GIDNumer;
    public string Kod, Nazwa, SWW, EAN, Jm, Opis, StawkaPodSpr, GrupaPodSpr, StawkaPod, GrupaPod, Symbol, TwrGrupa;
    public int FlagaVatSpr, FlagaVat, Typ;
}

public class XLDokumentZamNagInfo_20240
{
    public int Wersja, GIDTyp, GIDFirma, GIDNumer;
    public string ZamSeria, DokumentObcy, Akronim, AkronimDocelowego, Opis, Magazyn, Cecha, SposobDst, Waluta;
    public int DataWystawienia, GodzinaWystawienia, DataRealizacji, DataWaznosci, FormaPl, TerminPlatnosci, TypKursu, KursL, KursM,
        WspolnaWaluta, Typ, RealWCalosci;
}

public class XLDokumentZamElemInfo_20240
{
    public int Wersja, GIDTyp, GIDFirma, GIDNumer, GIDLp;
    public string Towar, Nazwa, Opis, Ilosc, JmZ, CenaKatalogowa, Waluta, Rabat, StawkaVAT, GrupaVAT;
    public int KursL, KursM, FlagaVat;
}

public class XLZamkniecieDokumentuZamInfo_20240
{
    public int Wersja, TrybZamkniecia;
}

public class XLDokumentNagInfo_20240
{
    public int Wersja, GIDNumer, Typ, ZamFirma, ZamNumer, ZamTyp, Termin, Forma, DataSpr;
    public string Opis;
}

public class XLDokumentElemInfo_20240
{
    public int Wersja, ZamFirma, ZamTyp, ZamNumer, ZamLp;
}

public class XLZamkniecieDokumentuInfo_20240
{
    public int Wersja, Tryb;
}

public class XLWydrukInfo_20240
{
    public int Wersja, Zrodlo, Format, Wydruk, DrukujDoPliku;
    public string FiltrSQL, PlikDocelowy;
}
