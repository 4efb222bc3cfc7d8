/* Stand-in bazy danych firmy enova365 (SQL Server) na PostgreSQL 15: tabele, o które EnovaConnector pyta przez ODBC
   (kontrahenci, towary, jednostki, stawki VAT, magazyny, kody CN, dokumenty handlowe), i te, na których pracuje
   stand-in interfejsu enova365 (stubs/enova, Soneta.Start.dll): operatorzy i sesje, cechy, składniki produktów, pozycje
   dokumentów. Reguły enova365 (słowniki, dozwolone wartości, definicje cech) pilnują klucze obce i warunki CHECK. */

CREATE TABLE Operatorzy (Nazwa varchar(40) PRIMARY KEY, Haslo varchar(50) DEFAULT '' NOT NULL);
CREATE TABLE Sesje (ID serial PRIMARY KEY, Operator varchar(40) NOT NULL REFERENCES Operatorzy, Start timestamp DEFAULT now() NOT NULL,
  Koniec timestamp);

CREATE TABLE Jednostki (Kod varchar(10) PRIMARY KEY, Nazwa varchar(40) DEFAULT '' NOT NULL);
CREATE TABLE DefStawekVat (Kod varchar(10) PRIMARY KEY, Procent numeric(5,2) NOT NULL);
CREATE TABLE Magazyny (Symbol varchar(10) PRIMARY KEY, Nazwa varchar(80) NOT NULL);
CREATE TABLE Pracownicy (Kod varchar(20) PRIMARY KEY, Nazwisko varchar(80) NOT NULL);
CREATE TABLE KodyCN (Kod varchar(10) PRIMARY KEY, Opis varchar(250) DEFAULT '' NOT NULL);
/* cechy rekordów: wartość tylko cechy zdefiniowanej dla tabeli */
CREATE TABLE DefCech (Tabela varchar(30), Nazwa varchar(40), PRIMARY KEY (Tabela, Nazwa));
CREATE TABLE Cechy (Tabela varchar(30), Rekord int, Nazwa varchar(40), Wartosc varchar(250) NOT NULL,
  PRIMARY KEY (Tabela, Rekord, Nazwa), FOREIGN KEY (Tabela, Nazwa) REFERENCES DefCech);

/* kolumny = pola kart Soneta.Kontrahent / Soneta.Towar */
CREATE TABLE Kontrahenci (ID serial PRIMARY KEY, Kod varchar(40) NOT NULL UNIQUE, Nazwa varchar(250) DEFAULT '' NOT NULL,
  EuVAT varchar(2) DEFAULT '' NOT NULL, NIP varchar(20) DEFAULT '' NOT NULL, Adres varchar(120), KodPocztowy varchar(10),
  Miejscowosc varchar(60), Kraj varchar(60), Telefon varchar(40), Email varchar(80), WWW varchar(250), Uwagi text, TerminPlatnosci int,
  EFaktura varchar(3) CHECK (EFaktura IN ('Tak', 'Nie')), PodatnikVAT varchar(3) CHECK (PodatnikVAT IN ('Tak', 'Nie')),
  FormaPrawna varchar(40), VATLiczonyOd varchar(6) CHECK (VATLiczonyOd IN ('Netto', 'Brutto')),
  RodzajVATSprzedazy varchar(10) CHECK (RodzajVATSprzedazy IN ('Krajowy', 'Unijny', 'Eksport')),
  RodzajVATZakupu varchar(10) CHECK (RodzajVATZakupu IN ('Krajowy', 'Unijny', 'Import')), Blokada int DEFAULT 0 NOT NULL);
CREATE TABLE Towary (ID serial PRIMARY KEY, Kod varchar(40) NOT NULL UNIQUE, Nazwa varchar(250) DEFAULT '' NOT NULL,
  Typ varchar(10) DEFAULT 'Towar' NOT NULL CHECK (Typ IN ('Towar', 'Usluga', 'Produkt')), Jednostka varchar(10) NOT NULL REFERENCES Jednostki,
  StawkaVAT varchar(10) NOT NULL REFERENCES DefStawekVat, EAN varchar(50), Opis text, KodCN varchar(10) REFERENCES KodyCN,
  KrajPochodzenia varchar(2), MagazynKompletacji varchar(10) REFERENCES Magazyny, Blokada int DEFAULT 0 NOT NULL);
/* składniki produktu (kompletacja) */
CREATE TABLE Skladniki (Produkt int REFERENCES Towary, Lp int, Towar varchar(40) NOT NULL REFERENCES Towary (Kod),
  Ilosc numeric(15,4) NOT NULL CHECK (Ilosc > 0), PRIMARY KEY (Produkt, Lp));

/* dokumenty handlowe: NumerPelny = symbol definicji/numer/rok */
CREATE TABLE DefDokHandlowych (Symbol varchar(10) PRIMARY KEY, Nazwa varchar(80) NOT NULL);
CREATE TABLE DokHandlowe (ID serial PRIMARY KEY, Definicja varchar(10) NOT NULL REFERENCES DefDokHandlowych, Numer int NOT NULL,
  Rok int NOT NULL, NumerPelny varchar(40) NOT NULL UNIQUE, Data date NOT NULL, Kontrahent varchar(40) NOT NULL REFERENCES Kontrahenci (Kod),
  Odbiorca varchar(40) REFERENCES Kontrahenci (Kod), Magazyn varchar(10) REFERENCES Magazyny, Pracownik varchar(20) REFERENCES Pracownicy,
  NumerObcy varchar(50), TerminRealizacji date, TerminPlatnosci int, Opis text, Waluta varchar(3) DEFAULT 'PLN' NOT NULL,
  Stan varchar(12) NOT NULL CHECK (Stan IN ('Bufor', 'Zatwierdzony', 'Anulowany')));
CREATE TABLE PozycjeDokHan (Dokument int REFERENCES DokHandlowe, Lp int, Towar varchar(40) NOT NULL REFERENCES Towary (Kod), Opis text,
  Ilosc numeric(15,4) NOT NULL CHECK (Ilosc > 0), Jednostka varchar(10) NOT NULL REFERENCES Jednostki, Cena numeric(15,2) NOT NULL,
  Rabat numeric(7,2) DEFAULT 0 NOT NULL, StawkaVAT varchar(10) NOT NULL REFERENCES DefStawekVat, PRIMARY KEY (Dokument, Lp));

INSERT INTO Operatorzy VALUES ('Administrator', 'admin');
INSERT INTO Jednostki VALUES ('szt.', 'sztuka'), ('kpl.', 'komplet'), ('kg', 'kilogram');
INSERT INTO DefStawekVat VALUES ('23%', 23), ('8%', 8), ('zw.', 0);
INSERT INTO Magazyny VALUES ('MAG', 'Magazyn główny'), ('PROD', 'Magazyn produkcji');
INSERT INTO Pracownicy VALUES ('JKOWALSKI', 'Jan Kowalski');
INSERT INTO KodyCN VALUES ('84716070', 'Myszy komputerowe');
INSERT INTO DefCech VALUES ('Kontrahenci', 'Branża');
INSERT INTO DefDokHandlowych VALUES ('ZO', 'Zamówienie od odbiorcy'), ('ZD', 'Zamówienie do dostawcy'), ('FV', 'Faktura sprzedaży');

/* faktura wystawiona w enova365 (zaimportowana do MilaFen jako 'FV/1/2026') */
INSERT INTO Kontrahenci (ID, Kod, Nazwa, NIP, Adres, KodPocztowy, Miejscowosc, Kraj)
VALUES (1001, 'KLIENT-ENOVA', 'Klient z enova365 Sp. z o.o.', '5260001246', 'ul. Prosta 2', '00-850', 'Warszawa', 'Polska');
INSERT INTO Towary (ID, Kod, Nazwa, Jednostka, StawkaVAT) VALUES (1001, 'MONITOR-27', 'Monitor 27 cali', 'szt.', '23%'),
  (1002, 'KABEL-USB', 'Kabel USB-C 1 m', 'szt.', '23%');
INSERT INTO DokHandlowe (ID, Definicja, Numer, Rok, NumerPelny, Data, Kontrahent, TerminPlatnosci, Stan)
VALUES (1001, 'FV', 1, 2026, 'FV/1/2026', DATE '2026-01-20', 'KLIENT-ENOVA', 14, 'Zatwierdzony');
INSERT INTO PozycjeDokHan VALUES (1001, 1, 'MONITOR-27', NULL, 1, 'szt.', 899.00, 0, '23%'), (1001, 2, 'KABEL-USB', NULL, 2, 'szt.', 25.00, 10, '23%');
SELECT setval('kontrahenci_id_seq', 1001), setval('towary_id_seq', 1002), setval('dokhandlowe_id_seq', 1001);
