/*
 * Turns a stored import configuration (Konfimport) into flat flags and price-slot numbers for the
 * import to read. The constructor is where the values come from. It reads the update bit set
 * (Opcjeaktualizacji), the import bit set (Opcjeimportu) and keys of the Infoblob text, using the
 * bit-index constants and key names declared in the nested classes. While it reads prices it also
 * builds OpcjeDodatkoweImportu, a bit set recording which price groups are mapped. NazwaCeny,
 * GrupaCenowa and KonfiguracjaCen then translate the mapped ids into price labels or group
 * numbers, so they are meaningful only after construction.
 */
using ZalleVia;
using ZalleVia.Entities;
using static ZalleVia.Utils;
using ZalleVia.Interfaces;

namespace MilaFenImport
{
    public class OpcjeGimp
    {
        public bool ImpSlowniki { get; set; }
        public bool ImpTowary { get; set; }
        public bool ImpKontrahenci { get; set; }
        public bool ImpKontrahenciBezNip { get; set; }
        public bool ImpKontakty { get; set; }
        public bool ImpFakturyS { get; set; }
        public bool ImpFakturyZ { get; set; }
        public bool ImportDokMag { get; set; }
        public bool ImpZamowienia { get; set; }
        public bool ImportStanyM { get; set; }
        public bool ImportTowaryKody { get; set; }
        public bool ImpZdjecTowarow { get; set; }
        public bool ImpOpisowTowarow { get; set; }
        public bool ImpFakturyProForma { get; set; }
        public bool ArchiwizujUsunieteTowary { get; set; }
        public bool ArcKontrahentow { get; set; }
        public bool ArcKontPowManager { get; set; }
        public bool ArcKontPowAdmin { get; set; }

        //Opcje do aktualizacji
        public bool FakturyOperatorNazwa { get; set; }
        /// <summary>
        /// The constructor does not assign FakturyOperatorNazwa, FakturyPozCeZakupu,
        /// KontrahenciOddzialy or the Faktury/Zam delete flags, so they stay false unless a caller
        /// sets them. KontrahenciManager is filled from the import bit set, not the update bit set.
        /// </summary>
        public bool FakturyPozCeZakupu { get; set; }
        public bool KontrahenciWszystkieDane { get; set; }
        public bool KontrahenciDaneTeleAdresowe { get; set; }
        public bool KontrahenciLimitKredytu { get; set; }
        public bool KontrahenciManager { get; set; }
        public bool KontrahenciOddzialy { get; set; }
        public bool KontrahenciNIPREGON { get; set; }
        public bool KontaktyWszystkieDane { get; set; }
        public bool KontaktyDaneTeleAdresowe { get; set; }
        public bool KontaktyNazwiskoStanowisko { get; set; }
        public bool KontaktyNipPesel { get; set; }
        public bool TowaryWszystkieDane { get; set; }
        public bool FakturyUsunWszystkie { get; set; }
        public bool FakturyUsunElementy { get; set; }
        public bool FakturyUsunWplaty { get; set; }
        public bool ZamUsunWszystkie { get; set; }
        /// <summary>
        /// The Szukac* search modes and NieDodajNowego are ints rather than bools: 1 when their
        /// import bit is on, 0 otherwise.
        /// </summary>
        public int SzukacNipSkrot { get; set; }
        public int SzukacNip { get; set; }
        public int SzukacSkrot { get; set; }
        public int SzukacNazwa { get; set; }
        public int SzukacFaktKlucz { get; set; }
        public int NieDodajNowego { get; set; }
        /// <summary>
        /// The Cena* properties hold the price ids read from Infoblob. A value of -1 means the slot
        /// is not mapped, and that is also what NazwaCeny and GrupaCenowa compare against.
        /// </summary>
        public int CenaDetal { get; set; }
        public int CenaZakup { get; set; }
        public int CenaA { get; set; }
        public int CenaB { get; set; }
        public int CenaC { get; set; }
        public int CenaD { get; set; }
        /// <summary>
        /// Bit set built only in the constructor and indexed by OpcjeDodatkoweImportuBity. It has
        /// one bit per mapped price group plus the modifier bit.
        /// </summary>
        public int OpcjeDodatkoweImportu { get; set; }
        /// <summary>
        /// Destination for product descriptions, compared with OpisTowaruDoEnum. A value of 0
        /// (modifier) also switches off ImpOpisowTowarow in the constructor.
        /// </summary>
        public int OpisTowaruDo { get; set; }
        /// <summary>
        /// One-line summary of the price mapping. Example: Detal=3 and A=5 with the rest unmapped
        /// gives "3 =&gt; Detal, 5 =&gt; A, -1 =&gt; B, -1 =&gt; C, -1 =&gt; D, -1 =&gt; Zakup".
        /// </summary>
        public string KonfiguracjaCen { get => $"{CenaDetal} => Detal, {CenaA} => A, {CenaB} => B, {CenaC} => C, {CenaD} => D, {CenaZakup} => Zakup"; }
        public string NazwaCeny(int idcenyfk)
        {
            // The checks run in the order Detal, A, B, C, D, Zakup and the first equal slot wins,
            // so if two slots hold the same id the earlier label is returned. An id that matches
            // no slot falls through to "* brak *".
            if (idcenyfk == CenaDetal)
                return "Cena detal";
            else if (idcenyfk == CenaA)
                return "Cena A";
            else if (idcenyfk == CenaB)
                return "Cena B";
            else if (idcenyfk == CenaC)
                return "Cena C";
            else if (idcenyfk == CenaD)
                return "Cena D";
            else if (idcenyfk == CenaZakup)
                return "Cena zakupu";
            return "* brak *";
        }

        /// <summary>
        /// Converts a price id into a group index: Detal 0, A 1, B 2, C 3, D 4. The purchase price
        /// has no group, so an id equal only to CenaZakup yields -1, as does any id matching no
        /// slot. Example: with CenaB = 7, GrupaCenowa(7) returns 2 unless Detal or A also hold 7.
        /// </summary>
        public int GrupaCenowa(int aGrupaCenowaFK)
        {
            if (aGrupaCenowaFK == CenaDetal)
                return 0;
            if (aGrupaCenowaFK == CenaA)
                return 1;
            if (aGrupaCenowaFK == CenaB)
                return 2;
            if (aGrupaCenowaFK == CenaC)
                return 3;
            if (aGrupaCenowaFK == CenaD)
                return 4;
            return -1;
        }

        #region bity opcjeimportu
        /// <summary>
        /// Each value is the index passed to GetBit on konfimport.Opcjeimportu. Changing a value
        /// changes which stored bit a flag reads, so it has to agree with how the configuration was
        /// saved.
        /// </summary>
        public class OpcjeimportuBity
        {

            public const int cImpSlowniki = 0;
            public const int cImpTowary = 1;
            public const int cImpKontrahenci = 2;
            public const int cImpKontakty = 3;
            public const int cImpFakturyS = 4;
            public const int cImpFakturyZ = 5;
            public const int cImpZamowienia = 6;
            public const int cImpKontrahenciManager = 7;
            public const int cImpSzukacNipSkrot = 8;
            public const int cImpSzukacNip = 9;
            public const int cImpSzukacSkrot = 10;
            public const int cImpSzukacNazwa = 11;
            public const int cImpSzukacFaktKlucz = 12;
            public const int cImpNieDodajNowego = 13;
            public const int cImpPZ = 14;
            public const int cImpTHandlowy = 15;
            public const int cImpTPromocyjny = 16;
            public const int cImpTSerwisowy = 17;
            public const int cImpTProdukcyjny = 18;
            public const int cImpTProdukt = 19;
            public const int cImpFakturyProf = 20;
            public const int cImpDokumentyM = 21;
            public const int cImpStanyM = 22;
            public const int cImpStanyIloscHandlowa = 23;
            public const int cImpTowaryKody = 24;
            public const int cArchUsunietychT = 25;
            public const int cArchUsunietychK = 26;
            public const int cArchUsunietychKPowManager = 27;
            public const int cArchUsunietychKPowAdmin = 28;
            public const int cImpZdjecTowarow = 29;
            public const int cImpOpisowTowarow = 30;
            public const int cImpKontrahenciBezNip = 31;
        }
        #endregion
        #region bity opcjeaktualizacji
        /// <summary>
        /// Indices for GetBit on konfimport.Opcjeaktualizacji. Indices 9 and 13 have no constant,
        /// so no flag here reads them.
        /// </summary>
        public class OpcjeaktualizacjiBity
        {
            public const int cImpAktKontrahenciWszystkieDane = 0;
            public const int cImpAktKontrahenciDaneTeleAdresowe = 1;
            public const int cImpAktKontrahenciLimitKredytu = 2;
            public const int cImpAktKontrahenciDanePodstawowe = 3;
            public const int cImpAktKontrahenciPozostale = 4;
            public const int cImpAktFakturyOperatorNazwa = 5;
            public const int cImpAktKontrahenciTypPodgrupa = 6;
            public const int cImpAktTowarZdjecie = 7;
            public const int cImpAktTowarOpisRTF = 8;
            public const int cImpAktKontaktyWszystkieDane = 10;
            public const int cImpAktKontaktyDaneTeleAdresowe = 11;
            public const int cImpAktKontrahenciNIPREGON = 12;
            public const int cImpAktKontaktyNazwiskoStanowisko = 14;
            public const int cImpAktKontaktyNipPesel = 15;
            public const int cImpAktTowaryWszystkieDane = 16;
            public const int cImpAktFakturyPozCeZakupu = 17;
            public const int cImpAktTOWARYDANEPOSTAWOWE = 18;
            public const int cImpAktTOWARYGRUPA = 19;
            public const int cImpAktTOWARYPODGRUPA = 20;
            public const int cImpAktTOWARSTANMAGAZYN = 21;
            public const int cImpAktTOWARWYMIARY = 22;
            public const int cImpAktTOWARYCENAZAKUPU = 23;
            public const int cImpAktTOWARYCENADETAL = 24;
            public const int cImpAktTOWARYCENAA = 25;
            public const int cImpAktTOWARYCENAB = 26;
            public const int cImpAktTOWARYCENAC = 27;
            public const int cImpAktTOWARYCENAD = 28;
            public const int cImpAktKontrahenciPlatnodsci = 29;
            public const int cImpAktTelefony = 30;
        }
        #endregion

        #region bity opcjedodatkoweimportu
        /// <summary>
        /// Indices into OpcjeDodatkoweImportu, which this class builds rather than reads from
        /// storage. There is one per price group, plus the modifier bit at 6.
        /// </summary>
        public class OpcjeDodatkoweImportuBity
        {
            public const int C_BIT_IMPORT_DETAL = 0;
            public const int C_BIT_IMPORT_ZAKUP = 1;
            public const int C_BIT_IMPORT_A = 2;
            public const int C_BIT_IMPORT_B = 3;
            public const int C_BIT_IMPORT_C = 4;
            public const int C_BIT_IMPORT_D = 5;
            public const int C_BIT_IMPORT_MODYFIKATORA = 6;
        }
        #endregion
        #region OpisTowaruDoEnum
        /// <summary>
        /// Values that OpisTowaruDo is compared with. cOpisu is also passed as the ToIntDef default
        /// when the Infoblob key is read.
        /// </summary>
        public class OpisTowaruDoEnum
        {
            public const int cModyfikatora = 0;
            public const int cOpisu = 1;
        }
        #endregion
        #region InfoblobKeys
        /// <summary>
        /// Key names looked up in konfimport.Infoblob through StringList.ValueCM. The constructor
        /// reads only the six price keys and C_OPIS_TOWARU_DO.
        /// </summary>
        public class InfoblobKeys
        {
            public const string C_CENY_IMPORT_DETAL = "C_CENY_IMPORT_DETAL";
            public const string C_CENY_IMPORT_ZAKUP = "C_CENY_IMPORT_ZAKUP";
            public const string C_CENY_IMPORT_A = "C_CENY_IMPORT_A";
            public const string C_CENY_IMPORT_B = "C_CENY_IMPORT_B";
            public const string C_CENY_IMPORT_C = "C_CENY_IMPORT_C";
            public const string C_CENY_IMPORT_D = "C_CENY_IMPORT_D";
            public const string C_ATRYBUT_ZDJECIA = "C_ATRYBUT_ZDJECIA";
            public const string C_ZDJECIA_ZGODNA_NAZWA = "C_ZDJECIA_ZGODNA_NAZWA";
            public const string C_OPIS_TOWARU_DO = "C_OPIS_TOWARU_DO";
            public const string C_OPIS_FONT = "C_OPIS_FONT";
            public const string C_PELNAWPLATA_JEZELI_ROZLICZONO = "C_PELNAWPLATA_JEZELI_ROZLICZONO";
            public const string C_TOWARY_SYNC_ARCH = "C_TOWARY_SYNC_ARCH";
            public const string C_KONTRAH_SYNC_ARCH = "C_KONTRAH_SYNC_ARCH";
            public const string C_KONTRAH_SKROT_OBC = "C_KONTRAH_SKROT_OBC";
            public const string C_FAKTURY_BUFOR = "C_FAKTURY_BUFOR";
        }
        #endregion

        /// <summary>
        /// konfimport and its Opcjeaktualizacji, Opcjeimportu and Infoblob members are used
        /// directly, so none of them may be null.
        /// </summary>
        public OpcjeGimp(Konfimport konfimport)
        {
            KontrahenciWszystkieDane = konfimport.Opcjeaktualizacji.GetBit(OpcjeaktualizacjiBity.cImpAktKontrahenciWszystkieDane);
            KontrahenciDaneTeleAdresowe = konfimport.Opcjeaktualizacji.GetBit(OpcjeaktualizacjiBity.cImpAktKontrahenciDaneTeleAdresowe);
            KontrahenciLimitKredytu = konfimport.Opcjeaktualizacji.GetBit(OpcjeaktualizacjiBity.cImpAktKontrahenciLimitKredytu);
            KontrahenciNIPREGON = konfimport.Opcjeaktualizacji.GetBit(OpcjeaktualizacjiBity.cImpAktKontrahenciNIPREGON);

            // Starting values, overwritten below: no price group mapped, and descriptions routed
            // to the description field (1).
            OpcjeDodatkoweImportu = 0;
            CenaDetal = -1;
            CenaZakup = -1;
            CenaA = -1;
            CenaB = -1;
            CenaC = -1;
            CenaD = -1;
            OpisTowaruDo = 1;

            /* ---- Dodatkowe opcje importu ---*/
            OpcjeDodatkoweImportu = OpcjeDodatkoweImportu.SetBit(OpcjeDodatkoweImportuBity.C_BIT_IMPORT_MODYFIKATORA, false);

            // A price slot counts as mapped only when the parsed id is 0 or more. The ToIntDef
            // default of -1 leaves the slot unmapped and its bit clear.
            CenaDetal = StringList.ValueCM(konfimport.Infoblob, InfoblobKeys.C_CENY_IMPORT_DETAL, "").ToIntDef(-1);
            if (CenaDetal > -1)
                OpcjeDodatkoweImportu = OpcjeDodatkoweImportu.SetBit(OpcjeDodatkoweImportuBity.C_BIT_IMPORT_DETAL, true);

            // The purchase bit is set here whatever the Infoblob key holds, so it is on even when
            // CenaZakup stays -1. The CenaZakup check further down only sets it again.
            OpcjeDodatkoweImportu = OpcjeDodatkoweImportu.SetBit(OpcjeDodatkoweImportuBity.C_BIT_IMPORT_ZAKUP, true);
            CenaA = StringList.ValueCM(konfimport.Infoblob, InfoblobKeys.C_CENY_IMPORT_A, "").ToIntDef(-1);
            if (CenaA > -1)
                OpcjeDodatkoweImportu = OpcjeDodatkoweImportu.SetBit(OpcjeDodatkoweImportuBity.C_BIT_IMPORT_A, true);

            CenaB = StringList.ValueCM(konfimport.Infoblob, InfoblobKeys.C_CENY_IMPORT_B, "").ToIntDef(-1);
            if (CenaB > -1)
                OpcjeDodatkoweImportu = OpcjeDodatkoweImportu.SetBit(OpcjeDodatkoweImportuBity.C_BIT_IMPORT_B, true);

            CenaC = StringList.ValueCM(konfimport.Infoblob, InfoblobKeys.C_CENY_IMPORT_C, "").ToIntDef(-1);
            if (CenaC > -1)
                OpcjeDodatkoweImportu = OpcjeDodatkoweImportu.SetBit(OpcjeDodatkoweImportuBity.C_BIT_IMPORT_C, true);

            CenaD = StringList.ValueCM(konfimport.Infoblob, InfoblobKeys.C_CENY_IMPORT_D, "").ToIntDef(-1);
            if (CenaD > -1)
                OpcjeDodatkoweImportu = OpcjeDodatkoweImportu.SetBit(OpcjeDodatkoweImportuBity.C_BIT_IMPORT_D, true);

            CenaZakup = StringList.ValueCM(konfimport.Infoblob, InfoblobKeys.C_CENY_IMPORT_ZAKUP, "").ToIntDef(-1);
            if (CenaZakup > -1)
                OpcjeDodatkoweImportu = OpcjeDodatkoweImportu.SetBit(OpcjeDodatkoweImportuBity.C_BIT_IMPORT_ZAKUP, true);


            // Read after the price bits. Whether the modifier bit ends up set is decided from this
            // value at the end of the constructor.
            OpisTowaruDo = StringList.ValueCM(konfimport.Infoblob, InfoblobKeys.C_OPIS_TOWARU_DO, "").ToIntDef(OpisTowaruDoEnum.cOpisu);

            KontaktyWszystkieDane = konfimport.Opcjeaktualizacji.GetBit(OpcjeaktualizacjiBity.cImpAktKontaktyWszystkieDane);
            KontaktyDaneTeleAdresowe = konfimport.Opcjeaktualizacji.GetBit(OpcjeaktualizacjiBity.cImpAktKontaktyDaneTeleAdresowe);
            KontaktyNazwiskoStanowisko = konfimport.Opcjeaktualizacji.GetBit(OpcjeaktualizacjiBity.cImpAktKontaktyNazwiskoStanowisko);
            KontaktyNipPesel = konfimport.Opcjeaktualizacji.GetBit(OpcjeaktualizacjiBity.cImpAktKontaktyNipPesel);

            TowaryWszystkieDane = konfimport.Opcjeaktualizacji.GetBit(OpcjeaktualizacjiBity.cImpAktTowaryWszystkieDane);

            // Tryb szukania kontrahenta - wszukac po NIP albo po skrocie
            SzukacNipSkrot = konfimport.Opcjeimportu.GetBit(OpcjeimportuBity.cImpSzukacNipSkrot) ? 1 : 0;
            SzukacNip = konfimport.Opcjeimportu.GetBit(OpcjeimportuBity.cImpSzukacNip) ? 1 : 0;
            SzukacSkrot = konfimport.Opcjeimportu.GetBit(OpcjeimportuBity.cImpSzukacSkrot) ? 1 : 0;
            SzukacNazwa = konfimport.Opcjeimportu.GetBit(OpcjeimportuBity.cImpSzukacNazwa) ? 1 : 0;
            SzukacFaktKlucz = konfimport.Opcjeimportu.GetBit(OpcjeimportuBity.cImpSzukacFaktKlucz) ? 1 : 0;
            NieDodajNowego = konfimport.Opcjeimportu.GetBit(OpcjeimportuBity.cImpNieDodajNowego) ? 1 : 0;
            // ----- Opcje importu -----
            ImpSlowniki = konfimport.Opcjeimportu.GetBit(OpcjeimportuBity.cImpSlowniki);
            ImpTowary = konfimport.Opcjeimportu.GetBit(OpcjeimportuBity.cImpTowary);
            ImpKontrahenci = konfimport.Opcjeimportu.GetBit(OpcjeimportuBity.cImpKontrahenci);
            ImpKontrahenciBezNip = konfimport.Opcjeimportu.GetBit(OpcjeimportuBity.cImpKontrahenciBezNip);
            ImpKontakty = konfimport.Opcjeimportu.GetBit(OpcjeimportuBity.cImpKontakty);
            ImpFakturyS = konfimport.Opcjeimportu.GetBit(OpcjeimportuBity.cImpFakturyS);
            ImpZdjecTowarow = konfimport.Opcjeimportu.GetBit(OpcjeimportuBity.cImpZdjecTowarow);
            ImpOpisowTowarow = konfimport.Opcjeimportu.GetBit(OpcjeimportuBity.cImpOpisowTowarow);
            ImpFakturyProForma = konfimport.Opcjeimportu.GetBit(OpcjeimportuBity.cImpFakturyProf);
            ArcKontrahentow = konfimport.Opcjeimportu.GetBit(OpcjeimportuBity.cArchUsunietychK);
            ArcKontPowManager = konfimport.Opcjeimportu.GetBit(OpcjeimportuBity.cArchUsunietychKPowManager);
            ArcKontPowAdmin = konfimport.Opcjeimportu.GetBit(OpcjeimportuBity.cArchUsunietychKPowAdmin);

            // Purchase invoices and orders are forced off here, whatever bits 5 and 6 of
            // Opcjeimportu hold.
            ImpFakturyZ = false;
            ImpZamowienia = false;

            ArchiwizujUsunieteTowary = konfimport.Opcjeimportu.GetBit(OpcjeimportuBity.cArchUsunietychT);
            KontrahenciManager = konfimport.Opcjeimportu.GetBit(OpcjeimportuBity.cImpKontrahenciManager);
            ImportStanyM = konfimport.Opcjeimportu.GetBit(OpcjeimportuBity.cImpStanyM);
            ImportDokMag = konfimport.Opcjeimportu.GetBit(OpcjeimportuBity.cImpDokumentyM);


            // Routing descriptions to the modifier (0) turns off ImpOpisowTowarow even if its
            // import bit was set, and sets the modifier bit that was cleared earlier. Example:
            // C_OPIS_TOWARU_DO = 0 gives OpisTowaruDo 0, ImpOpisowTowarow false and bit 6 on.
            if (OpisTowaruDo == OpisTowaruDoEnum.cModyfikatora)
            {
                ImpOpisowTowarow = false;
                OpcjeDodatkoweImportu = OpcjeDodatkoweImportu.SetBit(OpcjeDodatkoweImportuBity.C_BIT_IMPORT_MODYFIKATORA, true);
            }
        }
    }
}
