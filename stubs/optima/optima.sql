/* Stand-in bazy firmy Comarch Optima (SQL Server) na PostgreSQL 15: tabele schematu CDN, o które OptimaConnector
   pyta przez ODBC, oraz te, na których pracuje stand-in interfejsu Optimy (stubs/optima/Api.cs): operatorzy i sesje,
   kontrahenci, towary z cenami, kategorie, stawki VAT, formy płatności, dokumenty (RO, FS) z pozycjami i płatnością,
   definicje wydruków. */

CREATE SCHEMA cdn;

CREATE TABLE cdn.Operatorzy (Ope_OpeID serial PRIMARY KEY, Ope_Kod varchar(20) NOT NULL UNIQUE, Ope_Haslo varchar(50) DEFAULT '' NOT NULL);
/* sesje interfejsu: tryb logowania (1 = subskrypcja) i moduły */
CREATE TABLE cdn.Sesje (Ses_SesID serial PRIMARY KEY, Ses_OpeKod varchar(20) NOT NULL, Ses_Subskrypcja int NOT NULL,
  Ses_Moduly varchar(255) NOT NULL, Ses_Start timestamp DEFAULT now() NOT NULL, Ses_Koniec timestamp);

CREATE TABLE cdn.FormyPlatnosci (FPl_FPlId int PRIMARY KEY, FPl_Nazwa varchar(40) NOT NULL UNIQUE);
CREATE TABLE cdn.Kategorie (Kat_KatID int PRIMARY KEY, Kat_KodSzczegol varchar(40) NOT NULL);
/* stawki VAT: flaga 2 = opodatkowana, 1 = zwolniona, 4 = nie podlega */
CREATE TABLE cdn.StawkiVat (SVt_Nazwa varchar(10) PRIMARY KEY, SVt_Stawka numeric(5,2) NOT NULL, SVt_Flaga int NOT NULL);

/* kolumny Knt_<pole>/Twr_<pole> = pola OptimaAPI.Kontrahent/Towar; Knt_CentralaId: centrala filii */
CREATE TABLE cdn.Kontrahenci (Knt_KntId serial PRIMARY KEY, Knt_Kod varchar(50) NOT NULL UNIQUE, Knt_Nazwa1 varchar(50),
  Knt_Nazwa2 varchar(50), Knt_Nazwa3 varchar(250), Knt_Ulica varchar(250), Knt_NrDomu varchar(10), Knt_NrLokalu varchar(10),
  Knt_KodPocztowy varchar(10), Knt_Miasto varchar(40), Knt_Wojewodztwo varchar(40), Knt_Kraj varchar(40), Knt_NipKraj varchar(2),
  Knt_Nip varchar(20) DEFAULT '' NOT NULL, Knt_Regon varchar(20), Knt_Telefon1 varchar(30), Knt_Telefon2 varchar(30),
  Knt_Email varchar(80), Knt_URL varchar(250), Knt_Opis text, Knt_Opiekun varchar(20), Knt_Finalny int, Knt_PodatnikVat int,
  Knt_Termin int, Knt_FPlId int, Knt_CentralaId int);
CREATE TABLE cdn.Towary (Twr_TwrId serial PRIMARY KEY, Twr_Kod varchar(50) NOT NULL UNIQUE, Twr_Nazwa varchar(255),
  Twr_Typ int, Twr_JM varchar(20), Twr_EAN varchar(50), Twr_NumerKat varchar(50), Twr_Opis text, Twr_Stawka numeric(5,2),
  Twr_Flaga int, Twr_KatId int, Twr_CenaDomyslna int);
CREATE TABLE cdn.TwrCeny (TwC_TwrId int NOT NULL, TwC_Numer int NOT NULL, TwC_Wartosc numeric(15,2) NOT NULL, PRIMARY KEY (TwC_TwrId, TwC_Numer));

/* dokumenty: TrN_Rodzaj 302000 = FS, 308000 = RO; kwoty w walucie dokumentu */
CREATE TABLE cdn.TraNag (TrN_TrNID serial PRIMARY KEY, TrN_Rodzaj int NOT NULL, TrN_NumerPelny varchar(60) NOT NULL,
  TrN_PodID int NOT NULL, TrN_OdbID int, TrN_DataDok date NOT NULL, TrN_Termin date NOT NULL, TrN_FPlId int,
  TrN_Waluta varchar(3) DEFAULT 'PLN' NOT NULL, TrN_Kurs numeric(15,4) DEFAULT 1 NOT NULL, TrN_RazemNetto numeric(15,2) DEFAULT 0 NOT NULL,
  TrN_RazemVAT numeric(15,2) DEFAULT 0 NOT NULL, TrN_RazemBrutto numeric(15,2) DEFAULT 0 NOT NULL, TrN_Anulowany int DEFAULT 0 NOT NULL);
CREATE TABLE cdn.TraElem (TrE_TrNId int NOT NULL, TrE_Lp int NOT NULL, TrE_TwrId int NOT NULL, TrE_TwrKod varchar(50) NOT NULL,
  TrE_TwrNazwa varchar(255), TrE_TwrOpis text, TrE_Ilosc numeric(15,4) NOT NULL, TrE_JM varchar(20), TrE_Cena0 numeric(15,2) NOT NULL,
  TrE_Rabat numeric(7,2) DEFAULT 0 NOT NULL, TrE_Cena numeric(15,2) NOT NULL, TrE_Stawka numeric(5,2) NOT NULL, TrE_Flaga int NOT NULL,
  TrE_WartoscNetto numeric(15,2) NOT NULL, PRIMARY KEY (TrE_TrNId, TrE_Lp));
CREATE TABLE cdn.TraPlat (TrP_TrNId int PRIMARY KEY, TrP_FPlId int, TrP_Termin date NOT NULL, TrP_Kwota numeric(15,2) NOT NULL,
  TrP_Waluta varchar(3) NOT NULL);

/* definicje wydruków: Wyd_Rodzaj = rodzaj drukowanych dokumentów */
CREATE TABLE cdn.Wydruki (Wyd_WydId int PRIMARY KEY, Wyd_Nazwa varchar(100) NOT NULL, Wyd_Rodzaj int NOT NULL);

INSERT INTO cdn.Operatorzy (Ope_Kod, Ope_Haslo) VALUES ('ADMIN', 'admin'), ('JKOW', '');
INSERT INTO cdn.FormyPlatnosci VALUES (1, 'gotówka'), (3, 'przelew'), (5, 'przedpłata'), (6, 'karta');
INSERT INTO cdn.Kategorie VALUES (1, 'SPRZEDAŻ'), (2, 'USŁUGI');
INSERT INTO cdn.StawkiVat VALUES ('23%', 23, 2), ('8%', 8, 2), ('0%', 0, 2), ('zw', 0, 1), ('np', 0, 4);
INSERT INTO cdn.Wydruki VALUES (1, 'Faktura VAT (PDF)', 302000);

/* faktura wystawiona w Optimie (zaimportowana do MilaFen jako 'FS 1/2026') */
INSERT INTO cdn.Kontrahenci (Knt_KntId, Knt_Kod, Knt_Nazwa1, Knt_Nip, Knt_Miasto) VALUES (501, 'KLIENT-OPT', 'Klient z Optimy', '5260001246', 'Gdańsk');
INSERT INTO cdn.Towary (Twr_TwrId, Twr_Kod, Twr_Nazwa, Twr_Typ, Twr_JM, Twr_Stawka, Twr_Flaga, Twr_CenaDomyslna) VALUES (501, 'DRUKARKA-L1', 'Drukarka laserowa L1', 1, 'szt.', 23, 2, 2);
INSERT INTO cdn.TwrCeny VALUES (501, 1, 450.00), (501, 2, 499.00);
INSERT INTO cdn.TraNag (TrN_TrNID, TrN_Rodzaj, TrN_NumerPelny, TrN_PodID, TrN_DataDok, TrN_Termin, TrN_FPlId, TrN_RazemNetto, TrN_RazemVAT, TrN_RazemBrutto)
VALUES (501, 302000, 'FS 1/2026', 501, DATE '2026-01-20', DATE '2026-02-03', 3, 998.00, 229.54, 1227.54);
INSERT INTO cdn.TraElem VALUES (501, 1, 501, 'DRUKARKA-L1', 'Drukarka laserowa L1', NULL, 2, 'szt.', 499.00, 0, 499.00, 23, 2, 998.00);
SELECT setval('cdn.kontrahenci_knt_kntid_seq', 1000), setval('cdn.towary_twr_twrid_seq', 1000), setval('cdn.tranag_trn_trnid_seq', 1000);
