/* Stand-in bazy Comarch ERP XL (SQL Server) na PostgreSQL 15: tabele schematu CDN i funkcja CDN.NazwaObiektu,
   o które pyta ERPXLConnector przez ODBC (zapytania bez zmian), oraz te, na których pracuje stand-in
   cdn_api20240.net (stubs/cdn_api): operatorzy i sesje, kontrahenci, towary, zamówienia, faktury, definicje wydruków.
   Daty jak w XL: liczby dni Clarion (od 28.12.1800). */

CREATE SCHEMA cdn;

/* słownik nazw: 144 = jednostki miary, 624 = stawki VAT (Naz_Nazwa = grupa; Naz_Nazwa1: 1-2 stawka, 6-7 kod, 11 flaga) */
CREATE TABLE cdn.Nazwy (Naz_GIDTyp smallint NOT NULL, Naz_GIDLp smallint NOT NULL, Naz_Nazwa varchar(40) NOT NULL,
  Naz_Nazwa1 varchar(40) DEFAULT '' NOT NULL, PRIMARY KEY (Naz_GIDTyp, Naz_GIDLp));
/* konfiguracja: 9962 = blokada NIP ('2' = włączona), 736 = formy płatności */
CREATE TABLE cdn.Konfig (Kon_Numer int NOT NULL, Kon_Lp smallint DEFAULT 0 NOT NULL, Kon_Wartosc varchar(255) DEFAULT '' NOT NULL);
CREATE TABLE cdn.KrajeCelne (KPC_Kod varchar(3) PRIMARY KEY, KPC_NazwaPL varchar(60) NOT NULL);
CREATE TABLE cdn.OsoKarty (Oso_GIDNumer int PRIMARY KEY, Oso_Akronim varchar(20) NOT NULL);
/* operatorzy XL (Ope_Haslo: hasło operatora w stand-inie) i ich sesje API */
CREATE TABLE cdn.OpeKarty (Ope_GIDNumer int PRIMARY KEY, Ope_Ident varchar(20) NOT NULL UNIQUE, Ope_Haslo varchar(50) DEFAULT '' NOT NULL,
  Ope_PrcNumer int DEFAULT 0 NOT NULL);
CREATE TABLE cdn.Sesje (Ses_Id serial PRIMARY KEY, Ses_OpeIdent varchar(20) NOT NULL, Ses_ProgramID varchar(40) DEFAULT '' NOT NULL,
  Ses_Start timestamp DEFAULT now() NOT NULL, Ses_Koniec timestamp);

/* kolumny Knt_<pole>/Twr_<pole> = pola XLKontrahentInfo_20240/XLTowarInfo_20240 */
CREATE TABLE cdn.KntKarty (Knt_GIDTyp int DEFAULT 32 NOT NULL, Knt_GIDNumer serial PRIMARY KEY, Knt_Akronim varchar(20) NOT NULL UNIQUE,
  Knt_Nip varchar(20) DEFAULT '' NOT NULL, Knt_Nazwa1 varchar(50), Knt_Nazwa2 varchar(50), Knt_Nazwa3 varchar(250),
  Knt_Ulica varchar(30), Knt_Adres varchar(30), Knt_KodP varchar(10), Knt_Miasto varchar(30), Knt_Wojewodztwo varchar(30),
  Knt_Kraj varchar(3), Knt_NipPrefiks varchar(2), Knt_NipE varchar(20), Knt_ExpoKraj int, Knt_PlatnikVat int, Knt_Status int,
  Knt_Regon varchar(20), Knt_Telefon1 varchar(30), Knt_Telefon2 varchar(30), Knt_Fax varchar(30), Knt_Telex varchar(30),
  Knt_EMail varchar(255), Knt_URL varchar(255), Knt_Opis text, Knt_OpiekunCzasStr varchar(20), Knt_Cena int, Knt_TerminPlSpr int,
  Knt_Rabat varchar(10), Knt_FormaPl int, Knt_FormaPlZak int, Knt_GrupaSciezka varchar(255), Knt_Typ int, Knt_NieSprPodobnych int);
CREATE TABLE cdn.TwrKarty (Twr_GIDTyp int DEFAULT 16 NOT NULL, Twr_GIDNumer serial PRIMARY KEY, Twr_Kod varchar(40) NOT NULL UNIQUE,
  Twr_Nazwa varchar(255), Twr_SWW varchar(20), Twr_EAN varchar(40), Twr_Jm varchar(10), Twr_Opis text,
  Twr_StawkaPodSpr varchar(5), Twr_GrupaPodSpr varchar(2), Twr_FlagaVatSpr int, Twr_StawkaPod varchar(5), Twr_GrupaPod varchar(2),
  Twr_FlagaVat int, Twr_Symbol varchar(40), Twr_Typ int, Twr_TwrGrupa varchar(255));

/* zamówienia: ZaN_Typ 6 = ZS, 5 = ZZ; ZaN_Stan 0 = otwarte (dodawanie pozycji), 1 = w buforze, 2 = potwierdzone */
CREATE TABLE cdn.ZamNag (ZaN_GIDTyp int DEFAULT 960 NOT NULL, ZaN_GIDFirma int DEFAULT 1 NOT NULL, ZaN_GIDNumer serial PRIMARY KEY,
  ZaN_ZamNumer int NOT NULL, ZaN_ZamRok int NOT NULL, ZaN_Stan int DEFAULT 0 NOT NULL, ZaN_KntNumer int NOT NULL,
  ZaN_ZamSeria varchar(5), ZaN_DokumentObcy varchar(40), ZaN_Akronim varchar(20), ZaN_AkronimDocelowego varchar(20),
  ZaN_DataWystawienia int, ZaN_GodzinaWystawienia int, ZaN_DataRealizacji int, ZaN_DataWaznosci int, ZaN_Opis text,
  ZaN_Magazyn varchar(10), ZaN_Cecha varchar(40), ZaN_FormaPl int, ZaN_TerminPlatnosci int, ZaN_SposobDst varchar(40),
  ZaN_Waluta varchar(3), ZaN_TypKursu int, ZaN_KursL int, ZaN_KursM int, ZaN_WspolnaWaluta int, ZaN_Typ int, ZaN_RealWCalosci int);
CREATE TABLE cdn.ZamElem (ZaE_GIDTyp int NOT NULL, ZaE_GIDNumer int NOT NULL, ZaE_GIDLp int NOT NULL, ZaE_TwrNumer int NOT NULL,
  ZaE_TwrKod varchar(40) NOT NULL, ZaE_TwrNazwa varchar(255), ZaE_Opis text, ZaE_Ilosc numeric(15,4) NOT NULL, ZaE_Jm varchar(10),
  ZaE_CenaKatalogowa numeric(15,2) NOT NULL, ZaE_Rabat numeric(7,2) DEFAULT 0 NOT NULL, ZaE_CenaUzgodniona numeric(15,2) NOT NULL,
  ZaE_Waluta varchar(3), ZaE_KursL int, ZaE_KursM int, ZaE_StawkaPod varchar(5), ZaE_GrupaPod varchar(2), ZaE_FlagaVat int,
  PRIMARY KEY (ZaE_GIDNumer, ZaE_GIDLp));

/* dokumenty handlowe: TrN_GIDTyp 2033 = FS; TrN_Stan 0 = otwarty, 1 = w buforze, 3 = zatwierdzony (6 i więcej = anulowany) */
CREATE TABLE cdn.TraNag (TrN_GIDTyp int NOT NULL, TrN_GIDFirma int DEFAULT 1 NOT NULL, TrN_GIDNumer serial PRIMARY KEY,
  TrN_TrNNumer int NOT NULL, TrN_TrNRok int NOT NULL, TrN_TrNSeria varchar(5) DEFAULT '' NOT NULL, TrN_Stan int DEFAULT 0 NOT NULL,
  TrN_DokumentObcy varchar(40) DEFAULT '' NOT NULL, TrN_KntAkronim varchar(20) NOT NULL, TrN_Data int NOT NULL, TrN_DataSpr int,
  TrN_Termin int, TrN_Forma int, TrN_Opis text, TrN_ZaNNumer int);
CREATE TABLE cdn.TraElem (TrE_GIDTyp int NOT NULL, TrE_GIDNumer int NOT NULL, TrE_GIDLp int NOT NULL, TrE_TwrKod varchar(40) NOT NULL,
  TrE_TwrNazwa varchar(255), TrE_Ilosc numeric(15,4) NOT NULL, TrE_Jm varchar(10), TrE_Cena numeric(15,2) NOT NULL,
  TrE_StawkaPod varchar(5), TrE_GrupaPod varchar(2), TrE_FlagaVat int, TrE_ZaNNumer int, TrE_ZaNLp int, PRIMARY KEY (TrE_GIDNumer, TrE_GIDLp));

/* definicje wydruków (XLWykonajPodanyWydruk: źródło, wydruk, format) */
CREATE TABLE cdn.Wydruki (Wyd_Zrodlo int NOT NULL, Wyd_Id int NOT NULL, Wyd_Format int NOT NULL, Wyd_Nazwa varchar(100) NOT NULL,
  PRIMARY KEY (Wyd_Zrodlo, Wyd_Id, Wyd_Format));

/* numer dokumentu w postaci XL, np. ZS-1/26/SERIA, FS-3/26 */
CREATE FUNCTION cdn.NazwaObiektu(typ int, numer int, lp int DEFAULT 0, format int DEFAULT 2) RETURNS varchar AS $$
  SELECT CASE WHEN typ = 960 THEN
    (SELECT CASE ZaN_Typ WHEN 5 THEN 'ZZ' ELSE 'ZS' END || '-' || ZaN_ZamNumer || '/' || lpad((ZaN_ZamRok % 100)::text, 2, '0')
       || CASE WHEN ZaN_ZamSeria <> '' THEN '/' || ZaN_ZamSeria ELSE '' END FROM cdn.ZamNag WHERE ZaN_GIDNumer = numer)
  ELSE
    (SELECT CASE TrN_GIDTyp WHEN 2033 THEN 'FS' ELSE 'DOK' END || '-' || TrN_TrNNumer || '/' || lpad((TrN_TrNRok % 100)::text, 2, '0')
       || CASE WHEN TrN_TrNSeria <> '' THEN '/' || TrN_TrNSeria ELSE '' END FROM cdn.TraNag WHERE TrN_GIDTyp = typ AND TrN_GIDNumer = numer)
  END
$$ LANGUAGE sql STABLE;

INSERT INTO cdn.Nazwy VALUES (144, 1, 'szt.', ''), (144, 2, 'kg', ''),
  (624, 1, 'A', '23   A    2'), (624, 2, 'B', '8    B    2'), (624, 3, 'D', '0    zw   1');
INSERT INTO cdn.Konfig VALUES (9962, 0, '1'), (736, 1, 'GOTÓWKA'), (736, 2, 'PRZELEW'), (736, 3, 'KARTA');
INSERT INTO cdn.KrajeCelne VALUES ('PL', 'Polska'), ('DE', 'Niemcy');
INSERT INTO cdn.OsoKarty VALUES (1, 'JKOWALSKI');
INSERT INTO cdn.OpeKarty VALUES (1, 'ADMIN', 'admin', 1);
INSERT INTO cdn.Wydruki VALUES (1, 1, 1, 'Faktura VAT (PDF)');

/* faktura wystawiona w XL (zaimportowana do MilaFen jako 'FV 1/2026') */
INSERT INTO cdn.KntKarty (Knt_GIDNumer, Knt_Akronim, Knt_Nip, Knt_Nazwa1, Knt_Miasto) VALUES (1001, 'KLIENT-XL', '5260001246', 'Klient z ERP XL', 'Warszawa');
INSERT INTO cdn.TraNag (TrN_GIDTyp, TrN_GIDNumer, TrN_TrNNumer, TrN_TrNRok, TrN_Stan, TrN_DokumentObcy, TrN_KntAkronim, TrN_Data, TrN_Termin, TrN_Forma)
VALUES (2033, 1001, 1, 2026, 3, 'FV 1/2026', 'KLIENT-XL', DATE '2026-01-15' - DATE '1800-12-28', 14, 2);
INSERT INTO cdn.TraElem VALUES (2033, 1001, 1, 'MONITOR-24', 'Monitor 24 cale', 1, 'szt.', 699.00, '23', 'A', 2, NULL, NULL),
  (2033, 1001, 2, 'KABEL-HDMI', 'Kabel HDMI 2 m', 3, 'szt.', 19.90, '23', 'A', 2, NULL, NULL);
