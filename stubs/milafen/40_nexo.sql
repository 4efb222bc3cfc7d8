/* Konfiguracja importu z Subiekt nexo (IWSubiektNexoApp, TYPPROGRAMU 12): SqlDb łączy się z SERWER (stand-in SQL Server:
   serwer TDS stubs/tds na 127.0.0.1,1433), baza SCIEZKA, login LOGIN/HASLO (rola bazy PostgreSQL stubs/nexo).
   OPCJEIMPORTU: wszystkie bity OpcjeGimp.OpcjeimportuBity poza 13 (cImpNieDodajNowego - nie dodawać nowych kontrahentów);
   OPCJEAKTUALIZACJI: wszystkie bity OpcjeaktualizacjiBity; OKRESANALIZY 120 miesięcy (dane przykładowe z 2026);
   faktury bez podmiotu na kontrahenta dla paragonów KLIENT DETALICZNY (10_import.sql);
   INFOBLOB: cenniki nexo -> ceny MilaFen (1 detaliczny -> detal, 2 hurtowy -> A, koszt z cennika 1 -> zakup), opis towaru nexo
   do modyfikatora towaru (C_OPIS_TOWARU_DO=0: IWSubiektNexoApp przekazuje Asortymenty.Opis jako modyfikator). */
INSERT INTO KONFIMPORT (IDKONFIMPORT, TYPPROGRAMU, SERWER, SCIEZKA, LOGIN, HASLO, OPCJEIMPORTU, OPCJEAKTUALIZACJI, OKRESANALIZY,
  NAZWASKROTKON, WERSJAZRODLA, MAGAZYNDEF, INFOBLOB)
VALUES (12, 12, '127.0.0.1,1433', 'nexo', 'nexo', 'nexo', -8193, 2147474943, 120,
  'KLIENT DETALICZNY', 1, 'MAG,SKLEP', 'C_CENY_IMPORT_DETAL=1,C_CENY_IMPORT_A=2,C_CENY_IMPORT_ZAKUP=1,C_OPIS_TOWARU_DO=0');
