-- Stand-in bazy Subiekt nexo: mały zestaw danych przykładowych (3 magazyny, 8 pozycji asortymentu, 6 podmiotów,
-- faktury sprzedaży i zakupu z pozycjami i wpłatami, korekta, pro-forma, zamówienie, dokumenty magazynowe WZ, PZ, MM;
-- symbole dłuższe niż 30 znaków i powtórzenia do testów integracji -test).
SET search_path = ModelDanychContainer, public;

INSERT INTO Magazyny VALUES (1, 'MAG', 'Magazyn główny'), (2, 'SKLEP', 'Sklep Kraków'), (3, 'SERWIS', 'Magazyn serwisowy');
INSERT INTO JednostkiMiar VALUES (1, 'szt.'), (2, 'kg'), (3, 'usł.');
INSERT INTO StawkiVat VALUES (1, '23', 0.23), (2, '8', 0.08), (3, 'zw', 0);
INSERT INTO GrupyAsortymentu VALUES (1, 'Elektronarzędzia'), (2, 'Narzędzia ręczne'), (3, 'Materiały'), (4, 'Usługi');

-- Rodzaj_Id: 2 towar, 1 usługa
INSERT INTO Asortymenty (Id, Symbol, Nazwa, Opis, PKWIU, KodCN, CenaEwidencyjna, StronaWWW, Uwagi, PelnaCharakterystyka,
  Rodzaj_Id, Znaczniki, IsInRecycleBin, Grupa_Id, StawkaVatSprzedaz_Id) VALUES
(1, 'WKR-18V', 'Wkrętarka akumulatorowa 18V', 'Wkrętarka z dwoma akumulatorami', '28.24.11.0', '84672110', 250, 'https://wkretarki.example.pl', NULL,
  '<p>Wkrętarka <b>18V</b>, dwa akumulatory 2 Ah, ładowarka, walizka.</p>', 2, 'NOWOŚĆ', false, 1, 1),
(2, 'MLOT-500', 'Młotek ślusarski 500 g', 'Trzonek z włókna szklanego', '25.73.30.0', '82052000', 21.5, NULL, NULL, NULL, 2, NULL, false, 2, 1),
(3, 'GWOZDZ-50', 'Gwoździe budowlane 50 mm', NULL, '25.93.14.0', '73170080', 7.2, NULL, 'Sprzedaż na wagę', NULL, 2, NULL, false, 3, 1),
(4, 'PORADNIK', 'Poradnik majsterkowicza', NULL, '58.11.1', '49019900', 30, NULL, NULL, NULL, 2, NULL, false, NULL, 2),
(5, 'MONTAZ', 'Montaż i uruchomienie', NULL, '33.12.1', NULL, 0, NULL, NULL, NULL, 1, NULL, false, 4, 1),
(6, 'WIERTLO-8', 'Wiertło do betonu 8 mm (wycofane)', NULL, NULL, NULL, 8, NULL, NULL, NULL, 2, NULL, true, 1, 1),
(7, 'ZESTAW-WIERTEL-DO-BETONU-SDS-PLUS-5', 'Zestaw wierteł SDS Plus 5 szt.', NULL, NULL, NULL, 40, NULL, NULL, NULL, 2, NULL, false, 1, 1),
(8, 'ZESTAW-WIERTEL-DO-BETONU-SDS-PLUS-7', 'Zestaw wierteł SDS Plus 7 szt.', NULL, NULL, NULL, 55, NULL, NULL, NULL, 2, NULL, false, 1, 1);
INSERT INTO AsortymentyHistoria VALUES (1, 'Wkrętarka akumulatorowa 18V', '28.24.11.0'), (2, 'Młotek ślusarski 500 g', '25.73.30.0'),
  (3, 'Gwoździe budowlane 50 mm', '25.93.14.0'), (4, 'Poradnik majsterkowicza', '58.11.1'), (5, 'Montaż i uruchomienie', '33.12.1'),
  (6, 'Usługa transportowa', '49.41.1'), (7, 'Zestaw wierteł SDS Plus 5 szt.', NULL),
  (8, 'Zestaw wierteł SDS Plus 7 szt.', NULL);
INSERT INTO JednostkiMiarAsortymentow VALUES (1, 1, 1), (2, 2, 1), (3, 3, 2), (4, 4, 1), (5, 5, 3), (6, 6, 1), (7, 7, 1), (8, 8, 1);
INSERT INTO KodyKreskowe VALUES ('5901234123457', 1), ('5901234123464', 2);
INSERT INTO Cenniki VALUES (1, 'Cennik detaliczny', 1), (2, 'Cennik hurtowy', 2);
INSERT INTO PozycjeCennika VALUES (1, 1, 399, 250), (1, 2, 349, 250), (2, 1, 39.9, 21.5), (2, 2, 34.9, 21.5), (3, 1, 12, 7.2),
  (3, 2, 10.5, 7.2), (4, 1, 45, 30), (4, 2, 40, 30), (5, 1, 150, 0), (5, 2, 120, 0), (6, 1, 15, 8);
INSERT INTO StanyMagazynowe VALUES (1, 1, 12), (1, 2, 3), (2, 1, 40), (2, 2, 10), (3, 1, 125.5), (4, 2, 7);

-- zdjęcie główne wkrętarki (JPEG 16x16)
INSERT INTO MediaDokumentElementy VALUES (1, true);
INSERT INTO MediaDokumentElementy_MediaDokumentElement_Asortyment VALUES (1, 1);
INSERT INTO DokumentyDane VALUES (1, 'wkretarka.jpg', 'jpg', 401);
INSERT INTO ZawartosciDokumentow VALUES (1, decode(
  'ffd8ffe000104a46494600010100000100010000ffdb004300080606070605080707070909080a0c140d0c0b0b0c1912130f' ||
  '141d1a1f1e1d1a1c1c20242e2720222c231c1c2837292c30313434341f27393d38323c2e333432ffdb0043010909090c0b0c' ||
  '180d0d1832211c21323232323232323232323232323232323232323232323232323232323232323232323232323232323232' ||
  '3232323232323232ffc00011080010001003012200021101031101ffc4001700000301000000000000000000000000000204' ||
  '0506ffc40023100000040504030000000000000000000001041112000203061405223161133251ffc4001401010000000000' ||
  '0000000000000000000005ffc40024110001020502070000000000000000000001021100030421310512131423415152a1ff' ||
  'da000c03010002110311003f007b4fb773c8d33394c7aedf1aa208872bd411bb6714acf5b36416a7bc8d0e539518c2dc3a79' ||
  'a3d8d8d49ec73b70022a7d1ea2dc289a4d59558a5734d2c28103869b837daf9b0b3e7bc1a66528929e9ba88f639f2df63fff' ||
  'd9', 'hex'), 1);

-- podmioty: Typ 2 firma, 1 osoba; PodTyp 7 Firma, 3 Osoba, 11 MojaFirma (bez sygnatury: nie do importu)
INSERT INTO Panstwa VALUES (1, 'Polska'), (2, 'Niemcy');
INSERT INTO Wojewodztwa VALUES (1, 'małopolskie', 1), (2, 'mazowieckie', 1), (3, 'śląskie', 1);
INSERT INTO ZrodlaPozyskania VALUES (1, 'Targi');
INSERT INTO Uzytkownicy VALUES (1, 'JK', 'jkowalski', 'Jan Kowalski');
INSERT INTO Podmioty VALUES
(1, '1234563218', '123-456-32-18', 'PL1234563218', 'ABC', 'ABC Sp. z o.o.', 2, 7, 'Stały klient', '12 345 67 89', true, 2, 10000, 14, 1),
(2, NULL, NULL, NULL, 'KOWALSKI', 'Jan Kowalski', 1, 3, NULL, '601 234 567', true, 1, 0, 0, NULL),
(3, '5252248481', '525-224-84-81', NULL, 'NARZEDZIA-HURT-SPOLKA-AKCYJNA-WARSZAWA', 'Narzędzia Hurt', 2, 7, 'Dostawca elektronarzędzi', '22 111 22 33', true, NULL, 0, 30, NULL),
(4, '7791011327', '779-101-13-27', NULL, 'STARY', 'Stary Kontrahent', 2, 7, NULL, NULL, false, NULL, 0, 0, NULL),
(5, '6762461659', '676-246-16-59', NULL, '', 'Moja Firma', 2, 11, NULL, NULL, true, NULL, 0, 0, NULL),
(6, NULL, NULL, NULL, 'Kowalski', 'Anna Kowalska', 1, 3, NULL, NULL, true, NULL, 0, 0, NULL);
INSERT INTO Firmy VALUES (1, 'ABC Spółka z ograniczoną odpowiedzialnością', '0000123456', '123456785'),
  (3, 'Narzędzia Hurt S.A.', '0000654321', '987654325'), (4, 'Stary Kontrahent s.c.', NULL, NULL), (5, 'Moja Firma Sp. z o.o.', NULL, NULL);
INSERT INTO Osoby VALUES (2, 'Jan', 'Kowalski', '80010112345'), (6, 'Anna', 'Kowalska', NULL);
INSERT INTO FormyPlatnosci VALUES (1, 'Gotówka'), (2, 'Przelew'), (3, 'Karta');
INSERT INTO FormyPlatnosciPodmiotu VALUES (1, 1, 2, 100), (2, 2, 1, 100), (3, 3, 2, 100);
INSERT INTO Grupy VALUES (1, 'Hurtownie'), (2, 'Klienci detaliczni'), (3, 'Dostawcy');
INSERT INTO PodmiotGrupa VALUES (1, 1), (2, 2), (3, 3);
INSERT INTO Adresy VALUES (1, 1), (2, 1), (3, 1), (4, 1);
INSERT INTO Adresy_AdresPodmiotu VALUES (1, 1), (2, 2), (3, 3), (4, 4);
INSERT INTO AdresySzczegoly VALUES (1, 'Długa', '12', '3', '31-147', 'Kraków', 'Kraków', 1),
  (2, 'Polna', '5', NULL, '30-001', 'Kraków', 'Kraków', 1), (3, 'Przemysłowa', '100', NULL, '02-232', 'Warszawa', 'Warszawa', 2),
  (4, 'Stara', '1', NULL, '40-001', 'Katowice', 'Katowice', 3);
INSERT INTO OpiekunowiePodmiotu VALUES (1, 1);
-- Kontakty.Rodzaj_Id: 3 e-mail, 4 www
INSERT INTO Kontakty VALUES (1, 3, true, 'biuro@abc.example.pl'), (1, 3, false, 'faktury@abc.example.pl'), (1, 4, true, 'www.abc.example.pl'),
  (2, 3, true, 'jan.kowalski@example.pl'), (3, 3, true, 'zamowienia@hurt.example.pl');

-- dokumenty: Konfiguracje.TypDokumentu ZK 1, WZ 4, PZ 8, DS 64, DZ 1024, MMW 4096, MMP 8192; ZK z symbolem FP = pro-forma;
-- korekta KFS: DS z DokumentKorygowanyId, jej pozycję wskazuje PozycjaKorygujaca_Id pozycji korygowanej;
-- FS 3/2026 bez podmiotu (sprzedaż detaliczna: w MilaFen na kontrahenta dla paragonów KONFIMPORT.NAZWASKROTKON)
INSERT INTO KategorieDokumentow VALUES (1), (2), (3);
INSERT INTO Waluty VALUES (1, 'PLN'), (2, 'EUR');
INSERT INTO Konfiguracje VALUES (1, 64, 'FS'), (2, 1024, 'FZ'), (3, 1, 'FP'), (4, 1, 'ZK'), (5, 4, 'WZ'), (6, 8, 'PZ'), (7, 4096, 'MMW'), (8, 8192, 'MMP'),
  (9, 64, 'KFS');
INSERT INTO AdresHistorie VALUES (1, 1), (2, 2), (3, 3);
INSERT INTO PodmiotHistorie VALUES (1, 'ABC Spółka z ograniczoną odpowiedzialnością', 'ABC Sp. z o.o.', '1234563218'),
  (2, '', 'Jan Kowalski', NULL), (3, 'Narzędzia Hurt S.A.', 'Narzędzia Hurt', '5252248481');
INSERT INTO Dokumenty (Id, Symbol, NumerWewnetrzny_Numer, NumerWewnetrzny_PelnaSygnatura, NumeryZewnetrzneDokumentowRealizowanych,
  DataWprowadzenia, DataSprzedazy, Wartosc_NettoPrzedRabatem, SumaRabatuNetto, Wartosc_NettoPoRabacie, Wartosc_VatPoRabacie,
  Wartosc_BruttoPoRabacie, Wystawil, Odebral, Uwagi, MagazynId, PodmiotId, KategoriaDokumentuId, Dokument_Waluta_Id,
  KonfiguracjaId, AdresKontrahentaId, PodmiotWybranyId, FormaPlatnosciId, DokumentMMW_MagazynDocelowyId,
  DokumentMagazynowy_DokumentZrodlowyId, DokumentKorygowanyId) VALUES
(1, 'FS', 1, 'FS 1/2026', 'ZK 1/2026', '2026-11-03 10:15', '2026-11-03', 923, 34.9, 888.1, 204.26, 1092.36, 'Anna Nowak', 'Piotr Zieliński', 'Dostawa kurierem', 1, 1, 1, 1, 1, 1, 1, 2, NULL, NULL, NULL),
(2, 'FS', 2, 'FS 2/2026', NULL, '2026-11-05 12:40', '2026-11-05', 104.9, 0, 104.9, 17.38, 122.28, 'Anna Nowak', 'Jan Kowalski', NULL, 1, 2, 1, 1, 1, 2, 2, 3, NULL, NULL, NULL),
(3, 'FZ', 1, 'FZ 1/2026', 'FV/2026/11/0042', '2026-11-02 09:00', '2026-11-02', 2860, 0, 2860, 657.8, 3517.8, 'Anna Nowak', NULL, NULL, 1, 3, 2, 1, 2, 3, 3, 2, NULL, NULL, NULL),
(4, 'FP', 1, 'FP 1/2026', NULL, '2026-11-20 14:00', '2026-11-20', 349, 0, 349, 80.27, 429.27, 'Anna Nowak', NULL, 'Oferta ważna 14 dni', 1, 1, 3, 1, 3, 1, 1, 2, NULL, NULL, NULL),
(5, 'ZK', 1, 'ZK 1/2026', NULL, '2026-11-01 08:30', NULL, 349, 0, 349, 80.27, 429.27, 'Anna Nowak', NULL, NULL, 1, 1, 3, 1, 4, 1, 1, NULL, NULL, NULL, NULL),
(6, 'WZ', 1, 'WZ 1/2026', NULL, '2026-11-03 10:20', NULL, 803, 34.9, 768.1, 176.66, 944.76, 'Anna Nowak', 'Piotr Zieliński', NULL, 1, 1, 1, 1, 5, NULL, NULL, NULL, NULL, 1, NULL),
(7, 'PZ', 1, 'PZ 1/2026', NULL, '2026-11-02 09:10', NULL, 2860, 0, 2860, 657.8, 3517.8, 'Anna Nowak', NULL, NULL, 1, 3, 2, 1, 6, NULL, NULL, NULL, NULL, 3, NULL),
(8, 'MMW', 1, 'MMW 1/2026', NULL, '2026-11-12 16:00', NULL, 965, 0, 965, 0, 965, 'Anna Nowak', NULL, 'Uzupełnienie sklepu', 1, NULL, 3, 1, 7, NULL, NULL, NULL, 2, NULL, NULL),
(9, 'MMP', 1, 'MMP 1/2026', NULL, '2026-11-12 16:05', NULL, 965, 0, 965, 0, 965, 'Anna Nowak', NULL, 'Uzupełnienie sklepu', 2, NULL, 3, 1, 8, NULL, NULL, NULL, NULL, NULL, NULL),
(10, 'KFS', 1, 'KFS 1/2026', NULL, '2026-11-06 11:00', '2026-11-03', -21, 0, -21, -4.83, -25.83, 'Anna Nowak', NULL, 'Zwrot 2 kg gwoździ', 1, 1, 1, 1, 9, 1, 1, 2, NULL, NULL, 1),
(11, 'FS', 3, 'FS 3/2026', NULL, '2026-11-07 09:30', '2026-11-07', 39.9, 0, 39.9, 9.18, 49.08, 'Anna Nowak', NULL, NULL, 1, NULL, 1, 1, 1, NULL, NULL, 1, NULL, NULL, NULL);
INSERT INTO PlatnosciDokumentow VALUES (1, 1, 2, '2026-11-17'), (2, 2, 3, '2026-11-05'), (3, 3, 2, '2026-12-02'), (4, 4, 2, '2026-12-04');
INSERT INTO DokumentyElektroniczne VALUES (1, '1234563218-20261103-0A1B2C3D4E5F-7A'), (2, '1234563218-20261105-1B2C3D4E5F6A-3C');

-- pozycje: Cena_RodzajRabatu 1 rabat na jednostce, 4 bez rabatu; AsortymentAktualnyId NULL = usługa jednorazowa
INSERT INTO PozycjeDokumentu (Id, Dokument_Id, LP, Ilosc, Opis, AsortymentAktualnyId, AsortymentWybranyId, MagazynId,
  JednostkowyKosztMagazynowy, Cena_NettoPrzedRabatem, Cena_RodzajRabatu, Cena_RabatWartosc, Wartosc_NettoPrzedRabatem,
  Wartosc_NettoPoRabacie, JednostkaMiaryAsId, StawkaVatId) VALUES
(11, 1, 1, 2, NULL, 1, 1, 1, 250, 349, 1, 17.45, 698, 663.1, 1, 1),
(12, 1, 2, 10, NULL, 3, 3, 1, 7.2, 10.5, 4, 0, 105, 105, 3, 1),
(13, 1, 3, 1, 'Montaż u klienta', 5, 5, 1, 0, 120, 4, 0, 120, 120, 5, 1),
(21, 2, 1, 1, NULL, 2, 2, 1, 21.5, 39.9, 4, 0, 39.9, 39.9, 2, 1),
(22, 2, 2, 1, NULL, 4, 4, 1, 30, 45, 4, 0, 45, 45, 4, 2),
(23, 2, 3, 1, 'Dowóz do klienta', NULL, 6, 1, 0, 20, 4, 0, 20, 20, NULL, 1),
(31, 3, 1, 10, NULL, 1, 1, 1, 250, 250, 4, 0, 2500, 2500, 1, 1),
(32, 3, 2, 50, NULL, 3, 3, 1, 7.2, 7.2, 4, 0, 360, 360, 3, 1),
(41, 4, 1, 1, NULL, 1, 1, 1, 250, 349, 4, 0, 349, 349, 1, 1),
(51, 5, 1, 1, NULL, 1, 1, 1, 250, 349, 4, 0, 349, 349, 1, 1),
(61, 6, 1, 2, NULL, 1, 1, 1, 250, 349, 1, 17.45, 698, 663.1, 1, 1),
(62, 6, 2, 10, NULL, 3, 3, 1, 7.2, 10.5, 4, 0, 105, 105, 3, 1),
(71, 7, 1, 10, NULL, 1, 1, 1, 250, 250, 4, 0, 2500, 2500, 1, 1),
(72, 7, 2, 50, NULL, 3, 3, 1, 7.2, 7.2, 4, 0, 360, 360, 3, 1),
(81, 8, 1, 3, NULL, 1, 1, 1, 250, 250, 4, 0, 750, 750, 1, 1),
(82, 8, 2, 10, NULL, 2, 2, 1, 21.5, 21.5, 4, 0, 215, 215, 2, 1),
(91, 9, 1, 3, NULL, 1, 1, 2, 250, 250, 4, 0, 750, 750, 1, 1),
(92, 9, 2, 10, NULL, 2, 2, 2, 21.5, 21.5, 4, 0, 215, 215, 2, 1),
(101, 10, 1, 8, NULL, 3, 3, 1, 7.2, 10.5, 4, 0, 84, 84, 3, 1),
(111, 11, 1, 1, NULL, 2, 2, 1, 21.5, 39.9, 4, 0, 39.9, 39.9, 2, 1);
-- pozycja 12 (FS 1/2026) skorygowana pozycją 101 (KFS 1/2026): 10 -> 8 kg
UPDATE PozycjeDokumentu SET PozycjaKorygujaca_Id = 101 WHERE Id = 12;

-- rozrachunki dokumentów (1-3) i wpłat (11, 12) powiązane rozliczeniami
INSERT INTO Rozrachunki VALUES (1, 1, 1092.36, 592.36, '2026-11-03', 'FS 1/2026', NULL), (2, 2, 122.28, 0, '2026-11-05', 'FS 2/2026', NULL),
  (3, 3, 3517.8, 3517.8, '2026-11-02', 'FZ 1/2026', NULL), (11, NULL, 500, 0, '2026-11-10', 'WB 1/11/2026', NULL),
  (12, NULL, 122.28, 0, '2026-11-05', 'KP 1/2026', NULL);
INSERT INTO PozycjeHarmonogramowRozrachunkow VALUES (1, 1), (2, 2), (3, 3), (11, 11), (12, 12);
INSERT INTO Rozliczenia VALUES (1), (2);
INSERT INTO PozycjeRozliczen VALUES (1, 500, 1, 1), (2, 500, 1, 11), (3, 122.28, 2, 2), (4, 122.28, 2, 12);
