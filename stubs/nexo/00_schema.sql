-- Stand-in bazy Subiekt nexo (SQL Server, schemat ModelDanychContainer) dla IWSubiektNexoApp, w PostgreSQL 15.
-- Tylko tabele i kolumny, które nazywa SQL programu; typy SQL Server -> PostgreSQL: int, bigint, decimal -> numeric,
-- nvarchar -> varchar/text, datetime -> timestamp, bit -> boolean, varbinary(max) -> bytea.
-- Serwer TDS (stubs/tds) przekazuje tu zapytania po zamianie TOP n na LIMIT n; reszta T-SQL programu jest poniżej.

-- T-SQL: LEN (bez spacji końcowych), IIF, + łączący teksty (NULL daje NULL), kolumna bit porównywana z 0/1
CREATE FUNCTION len(text) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT char_length(rtrim($1))';
CREATE FUNCTION iif(boolean, anyelement, anyelement) RETURNS anyelement LANGUAGE sql IMMUTABLE AS 'SELECT CASE WHEN $1 THEN $2 ELSE $3 END';
CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);
CREATE FUNCTION bit_eq(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 = ($2 <> 0)';
CREATE OPERATOR = (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = bit_eq);

CREATE SCHEMA ModelDanychContainer;
SET search_path = ModelDanychContainer, public;

-- asortyment, ceny, stany
CREATE TABLE GrupyAsortymentu (Id int PRIMARY KEY, Nazwa varchar(64));
CREATE TABLE JednostkiMiar (Id int PRIMARY KEY, Symbol varchar(64));
CREATE TABLE StawkiVat (Id int PRIMARY KEY, Symbol varchar(16), Stawka numeric(5,4));
CREATE TABLE Asortymenty (Id int PRIMARY KEY, Symbol varchar(40), Nazwa varchar(510), Opis text, PKWIU varchar(50),
  KodCN varchar(20), CenaEwidencyjna numeric(19,4), StronaWWW varchar(256), Uwagi text, PelnaCharakterystyka text,
  Rodzaj_Id int NOT NULL, Znaczniki text, IsInRecycleBin boolean NOT NULL DEFAULT false, Grupa_Id int, StawkaVatSprzedaz_Id int);
CREATE TABLE AsortymentyHistoria (Id int PRIMARY KEY, Nazwa varchar(510), PKWIU varchar(50));
CREATE TABLE JednostkiMiarAsortymentow (Id int PRIMARY KEY, AsortymentPodstawowej_Id int, JednostkaMiary_Id int);
CREATE TABLE KodyKreskowe (Kod varchar(40), JednostkaMiaryAsortymentuZKodemPodstawowym_Id int);
CREATE TABLE Magazyny (Id int PRIMARY KEY, Symbol varchar(64), Nazwa varchar(100));
CREATE TABLE StanyMagazynowe (Asortyment_Id int, Magazyn_Id int, IloscDostepna numeric(19,4) NOT NULL);
CREATE TABLE Cenniki (Id int PRIMARY KEY, Tytul varchar(100), PoziomCen_Id int);
CREATE TABLE PozycjeCennika (Asortyment_Id int, Cennik_Id int, CenaNetto numeric(19,4), SzacowanyKoszt numeric(19,4));

-- zdjęcia asortymentu
CREATE TABLE MediaDokumentElementy (Id int PRIMARY KEY, ZdjecieGlowne boolean NOT NULL);
CREATE TABLE MediaDokumentElementy_MediaDokumentElement_Asortyment (Id int PRIMARY KEY, Obiekt_Id int NOT NULL);
CREATE TABLE DokumentyDane (Id int PRIMARY KEY, Nazwa varchar(255), Typ varchar(10), Rozmiar bigint);
CREATE TABLE ZawartosciDokumentow (Id int PRIMARY KEY, Dane bytea NOT NULL, DokumentDane_Id int);

-- podmioty
CREATE TABLE Podmioty (Id int PRIMARY KEY, NIP varchar(16), NIPSformatowany varchar(31), NIPUE varchar(20),
  Sygnatura_PelnaSygnatura varchar(64), NazwaSkrocona varchar(128), Typ int, PodTyp int, Uwagi varchar(256),
  Telefon varchar(256), Aktywny boolean NOT NULL DEFAULT true, Podmiot_PoziomCen_Id int,
  LimitKredytuKupieckiego numeric(19,4) NOT NULL DEFAULT 0, TerminPlatnosciSprzedaz int NOT NULL DEFAULT 0, Podmiot_ZrodloPozyskania_Id int);
CREATE TABLE Firmy (Firma_Podmiot_Id int, Nazwa varchar(512), KRS varchar(10), REGON varchar(20));
CREATE TABLE Osoby (Podmiot_Id int, Imie varchar(50), Nazwisko varchar(100), PESEL varchar(11));
CREATE TABLE FormyPlatnosci (Id int PRIMARY KEY, Nazwa varchar(100));
CREATE TABLE FormyPlatnosciPodmiotu (Id int PRIMARY KEY, Podmiot_Id int, FormaPlatnosci_Id int, Procent numeric(5,2));
CREATE TABLE Grupy (Id int PRIMARY KEY, Nazwa varchar(64));
CREATE TABLE PodmiotGrupa (Podmioty_Id int, Grupy_Id int);
CREATE TABLE Panstwa (Id int PRIMARY KEY, Nazwa varchar(128));
CREATE TABLE Wojewodztwa (Id int PRIMARY KEY, Nazwa varchar(64), Panstwo_Id int);
CREATE TABLE Adresy (Id int PRIMARY KEY, Panstwo_Id int);
CREATE TABLE Adresy_AdresPodmiotu (Id int PRIMARY KEY, PodmiotAdresuPodstawowego_Id int);
CREATE TABLE AdresySzczegoly (Adres_Id int, Ulica varchar(128), NrDomu varchar(20), NrLokalu varchar(20), KodPocztowy varchar(20),
  Miejscowosc varchar(128), Poczta varchar(64), Wojewodztwo_Id int);
CREATE TABLE Uzytkownicy (Id int PRIMARY KEY, Sygnatura varchar(6), Login varchar(128), Nazwa varchar(32));
CREATE TABLE OpiekunowiePodmiotu (PodmiotOpiekunaPodstawowego_Id int, UzytkownikId int);
CREATE TABLE ZrodlaPozyskania (Id int PRIMARY KEY, Nazwa varchar(64));
CREATE TABLE Kontakty (Podmiot_Id int, Rodzaj_Id int, Podstawowy boolean NOT NULL, Wartosc varchar(256));

-- dokumenty
CREATE TABLE KategorieDokumentow (Id int PRIMARY KEY);
CREATE TABLE Waluty (Id int PRIMARY KEY, Symbol varchar(6));
CREATE TABLE Konfiguracje (Id int PRIMARY KEY, TypDokumentu int, Symbol varchar(32));
CREATE TABLE KursyWalutyDokumentu (Id int PRIMARY KEY, Kurs numeric(18,6), LiczbaJednostek int);
CREATE TABLE AdresHistorie (Id int PRIMARY KEY, Adres_Id int);
CREATE TABLE PodmiotHistorie (Id int PRIMARY KEY, Nazwa varchar(1024), NazwaSkrocona varchar(128), NIP varchar(32));
CREATE TABLE Dokumenty (Id int PRIMARY KEY, Symbol varchar(32), NumerWewnetrzny_Numer int NOT NULL,
  NumerWewnetrzny_PelnaSygnatura varchar(128), NumeryZewnetrzneDokumentowRealizowanych varchar(128),
  DataWprowadzenia timestamp NOT NULL, DataSprzedazy timestamp,
  Wartosc_NettoPrzedRabatem numeric(19,4) NOT NULL DEFAULT 0, SumaRabatuNetto numeric(19,4) NOT NULL DEFAULT 0,
  Wartosc_VatPoRabacie numeric(19,4) NOT NULL DEFAULT 0, Wartosc_NettoPoRabacie numeric(19,4) NOT NULL DEFAULT 0,
  Wartosc_BruttoPoRabacie numeric(19,4) NOT NULL DEFAULT 0, WartoscOpakowanPrzyjetych numeric(19,4) NOT NULL DEFAULT 0,
  WartoscOpakowanWydanych numeric(19,4) NOT NULL DEFAULT 0, Wystawil varchar(256), Odebral varchar(256), Uwagi text,
  MagazynId int, PodmiotId int, OdbiorcaId int, DokumentHandlowy_SprzedazZaliczkowa int NOT NULL DEFAULT 0,
  DokumentKorygowanyId int, KategoriaDokumentuId int, Dokument_Waluta_Id int, KonfiguracjaId int,
  Dokument_KursWalutyDokumentu_Id int, AdresKontrahentaId int, AdresOdbiorcyId int, PodmiotWybranyId int,
  OdbiorcaWybranyId int, FormaPlatnosciId int, DokumentMMW_MagazynDocelowyId int, SposobKorygowania int NOT NULL DEFAULT 0,
  DokumentMagazynowy_DokumentZrodlowyId int, Dokument_DokumentPowiazany_Id int);
CREATE TABLE PlatnosciDokumentow (Id int PRIMARY KEY, DokumentId int, FormaPlatnosci_Id int, Termin timestamp);
CREATE TABLE DokumentyElektroniczne (DokumentPowiazanyId int, NumerKSeF varchar(64));
CREATE TABLE PozycjeDokumentu (Id int PRIMARY KEY, Dokument_Id int, LP int, Ilosc numeric(19,4) NOT NULL, Opis text,
  AsortymentAktualnyId int, AsortymentWybranyId int, MagazynId int, JednostkowyKosztMagazynowy numeric(19,4),
  Cena_NettoPrzedRabatem numeric(19,4), Cena_RodzajRabatu int, Cena_RabatWartosc numeric(19,4),
  Wartosc_NettoPrzedRabatem numeric(19,4), Wartosc_NettoPoRabacie numeric(19,4), JednostkaMiaryAsId int,
  StawkaVatId int, PozycjaKorygujaca_Id int);

-- rozrachunki i rozliczenia (wpłaty)
CREATE TABLE TabelaKursowWalutPozycje (Id int PRIMARY KEY, Kurs numeric(18,6), LiczbaJednostek int);
CREATE TABLE Rozrachunki (Id int PRIMARY KEY, Dokument_Id int, Kwota numeric(19,4) NOT NULL, KwotaPozostala numeric(19,4) NOT NULL,
  DataPowstania timestamp, DokumentZrodlowy varchar(510), TabelaKursowWalutPozycjaId int);
CREATE TABLE PozycjeHarmonogramowRozrachunkow (Id int PRIMARY KEY, Rozrachunek_Id int);
CREATE TABLE Rozliczenia (Id int PRIMARY KEY);
CREATE TABLE PozycjeRozliczen (Id int PRIMARY KEY, Kwota numeric(19,4), Rozliczenie_Id int, PozycjaHarmonogramuRozrachunku_Id int);
