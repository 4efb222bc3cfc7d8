/*
 * Holds the Typ enum and an XSLT 1.0 stylesheet that turns a KSeF invoice XML into an HTML page.
 * The root template takes the Fa element two levels below the document root and emits header,
 * parties, line items, VAT summary, annotations, payment, extra notes and footer. Parties use the
 * Podmiot template, and codes go through the rodzaj, stawka, forma and rola lookups, which fall
 * back to a default text, the raw code or nothing. Each summary row pairs a P_13_x with the
 * sibling P_14_x of the same suffix: P_13_1=100 and P_14_1=23 print 100,00, 23,00 and 123,00.
 */
namespace ZalleVia.Entities
{
    public partial class Ksef
    {
        /// <summary>Typ dokumentu w KSeF z punktu widzenia podmiotu (kolumna IDTYPU).</summary>
        public enum Typ
        {
            /// <summary>
            /// Zero is the enum's default value, so a Typ that is never assigned reads as Inne
            /// rather than as a purchase or a sale.
            /// </summary>
            Inne = 0,
            /// <summary>
            /// These numbers are what the IDTYPU column holds, so renumbering a member would change
            /// the meaning of rows already stored.
            /// </summary>
            Zakupu = 1,
            /// <summary>
            /// Values are explicit, so a new type must take an unused number instead of relying on
            /// member order.
            /// </summary>
            Sprzedazy = 2
        }

        /// <summary>
        /// Szablon XSLT 1.0 zamieniający e-fakturę KSeF (FA(3), także FA(2)) na dokument HTML5.
        /// Elementy są dopasowywane po local-name(), więc przestrzeń nazw schematu nie ma znaczenia.
        /// Znaczniki &lt;!--KSEF_HEADER_PLACEHOLDER--&gt;, &lt;meta name="generator" content="QuabeRa"/&gt;
        /// i &lt;!--QR_PLACEHOLDER--&gt; są podmieniane w <see cref="GenHtml"/>.
        /// </summary>
        public const string XSLT = @"<xsl:stylesheet version=""1.0"" xmlns:xsl=""http://www.w3.org/1999/XSL/Transform"">
    <xsl:output method=""html"" encoding=""utf-8"" indent=""yes""/>
    <xsl:decimal-format name=""pl"" decimal-separator="","" grouping-separator="" "" NaN=""""/>

    <xsl:template match=""/"">
        <xsl:variable name=""fa"" select=""*/*[local-name()='Fa']""/>
        <xsl:text disable-output-escaping=""yes"">&lt;!DOCTYPE html&gt;
</xsl:text>
        <html lang=""pl"">
            <head>
                <xsl:text disable-output-escaping=""yes"">&lt;meta name=""generator"" content=""QuabeRa""/&gt;</xsl:text>
                <title>Faktura <xsl:value-of select=""$fa/*[local-name()='P_2']""/></title>
                <style>
                    body { font-family: ""Segoe UI"", Tahoma, sans-serif; font-size: 12px; color: #343a40; margin: 20px; }
                    h1 { font-size: 20px; margin: 0 0 6px 0; }
                    h2 { font-size: 13px; margin: 16px 0 6px 0; padding-bottom: 2px; border-bottom: 1px solid #ced4da; }
                    table { border-collapse: collapse; }
                    .tab { width: 100%; }
                    .tab th, .tab td { border: 1px solid #ced4da; padding: 3px 6px; }
                    .tab th { background: #f1f3f5; text-align: left; }
                    .dane th { text-align: left; font-weight: 600; padding: 2px 12px 2px 0; }
                    .num { text-align: right; white-space: nowrap; }
                    .naglowek, .strony { display: flex; justify-content: space-between; gap: 20px; }
                    .podmiot { flex: 1; }
                    .nazwa { font-weight: 700; }
                    .razem td { font-weight: 700; background: #f1f3f5; }
                    .label-data-info--name { font-weight: 600; margin-right: 6px; }
                </style>
            </head>
            <body>
                <div class=""naglowek"">
                    <div>
                        <h1>
                            <xsl:call-template name=""rodzaj""><xsl:with-param name=""r"" select=""string($fa/*[local-name()='RodzajFaktury'])""/></xsl:call-template>
                            <xsl:text> nr </xsl:text><xsl:value-of select=""$fa/*[local-name()='P_2']""/>
                        </h1>
                        <div class=""label-data-info""><xsl:comment>KSEF_HEADER_PLACEHOLDER</xsl:comment></div>
                    </div>
                    <table class=""dane"">
                        <tr><th>Data wystawienia:</th><td><xsl:value-of select=""$fa/*[local-name()='P_1']""/></td></tr>
                        <xsl:for-each select=""$fa/*[local-name()='P_1M']""><tr><th>Miejsce wystawienia:</th><td><xsl:value-of select="".""/></td></tr></xsl:for-each>
                        <xsl:for-each select=""$fa/*[local-name()='P_6']""><tr><th>Data sprzedaży:</th><td><xsl:value-of select="".""/></td></tr></xsl:for-each>
                        <xsl:for-each select=""$fa/*[local-name()='OkresFa']""><tr><th>Okres:</th><td><xsl:value-of select=""*[local-name()='P_6_Od']""/> – <xsl:value-of select=""*[local-name()='P_6_Do']""/></td></tr></xsl:for-each>
                        <tr><th>Waluta:</th><td><xsl:value-of select=""$fa/*[local-name()='KodWaluty']""/></td></tr>
                    </table>
                </div>
                <xsl:for-each select=""$fa/*[local-name()='DaneFaKorygowanej']"">
                    <p>Faktura korygowana: <b><xsl:value-of select=""*[local-name()='NrFaKorygowanej']""/></b> z dnia <xsl:value-of select=""*[local-name()='DataWystFaKorygowanej']""/>
                        <xsl:for-each select=""*[local-name()='NrKSeFFaKorygowanej']"">, nr KSeF: <xsl:value-of select="".""/></xsl:for-each></p>
                </xsl:for-each>
                <xsl:for-each select=""$fa/*[local-name()='PrzyczynaKorekty']""><p>Przyczyna korekty: <xsl:value-of select="".""/></p></xsl:for-each>
                <div class=""strony"">
                    <xsl:apply-templates select=""*/*[local-name()='Podmiot1' or local-name()='Podmiot2']""/>
                </div>
                <xsl:if test=""*/*[local-name()='Podmiot3']"">
                    <div class=""strony""><xsl:apply-templates select=""*/*[local-name()='Podmiot3']""/></div>
                </xsl:if>

                <h2>Pozycje faktury</h2>
                <table class=""tab"">
                    <tr><th>Lp.</th><th>Nazwa towaru lub usługi</th><th>J.m.</th><th>Ilość</th><th>Cena jedn. netto</th><th>Wartość netto</th><th>Stawka VAT</th></tr>
                    <xsl:for-each select=""$fa/*[local-name()='FaWiersz']"">
                        <tr>
                            <td><xsl:value-of select=""*[local-name()='NrWierszaFa']""/></td>
                            <td><xsl:value-of select=""*[local-name()='P_7']""/></td>
                            <td><xsl:value-of select=""*[local-name()='P_8A']""/></td>
                            <td class=""num""><xsl:value-of select=""format-number(*[local-name()='P_8B'], '# ##0,######', 'pl')""/></td>
                            <td class=""num""><xsl:value-of select=""format-number(*[local-name()='P_9A'], '# ##0,00######', 'pl')""/></td>
                            <td class=""num""><xsl:value-of select=""format-number(*[local-name()='P_11'], '# ##0,00', 'pl')""/></td>
                            <td class=""num""><xsl:apply-templates select=""*[local-name()='P_12']""/></td>
                        </tr>
                    </xsl:for-each>
                </table>

                <h2>Podsumowanie</h2>
                <table class=""tab"">
                    <tr><th>Stawka / rodzaj sprzedaży</th><th>Wartość netto</th><th>Kwota VAT</th><th>Wartość brutto</th></tr>
                    <xsl:for-each select=""$fa/*[starts-with(local-name(), 'P_13_')]"">
                        <xsl:variable name=""vat"" select=""../*[local-name() = concat('P_14_', substring-after(local-name(current()), 'P_13_'))]""/>
                        <tr>
                            <td><xsl:call-template name=""stawka""><xsl:with-param name=""k"" select=""substring-after(local-name(), 'P_13_')""/></xsl:call-template></td>
                            <td class=""num""><xsl:value-of select=""format-number(., '# ##0,00', 'pl')""/></td>
                            <td class=""num""><xsl:value-of select=""format-number(sum($vat), '# ##0,00', 'pl')""/></td>
                            <td class=""num""><xsl:value-of select=""format-number(. + sum($vat), '# ##0,00', 'pl')""/></td>
                        </tr>
                    </xsl:for-each>
                    <tr class=""razem""><td colspan=""3"">Razem do zapłaty</td><td class=""num""><xsl:value-of select=""format-number($fa/*[local-name()='P_15'], '# ##0,00', 'pl')""/>&#160;<xsl:value-of select=""$fa/*[local-name()='KodWaluty']""/></td></tr>
                </table>
                <xsl:for-each select=""$fa/*[local-name()='Adnotacje']"">
                    <xsl:if test=""*[local-name()='P_16']=1""><p>Metoda kasowa</p></xsl:if>
                    <xsl:if test=""*[local-name()='P_17']=1""><p>Samofakturowanie</p></xsl:if>
                    <xsl:if test=""*[local-name()='P_18']=1""><p>Odwrotne obciążenie</p></xsl:if>
                    <xsl:if test=""*[local-name()='P_18A']=1""><p><b>Mechanizm podzielonej płatności</b></p></xsl:if>
                </xsl:for-each>

                <xsl:for-each select=""$fa/*[local-name()='Platnosc']"">
                    <h2>Płatność</h2>
                    <table class=""dane"">
                        <xsl:for-each select=""*[local-name()='TerminPlatnosci']"">
                            <tr><th>Termin płatności:</th><td><xsl:value-of select=""*[local-name()='Termin']""/>
                                <xsl:for-each select=""*[local-name()='TerminOpis']/*""><xsl:value-of select="".""/>&#160;</xsl:for-each></td></tr>
                        </xsl:for-each>
                        <xsl:for-each select=""*[local-name()='FormaPlatnosci']"">
                            <tr><th>Forma płatności:</th><td><xsl:call-template name=""forma""><xsl:with-param name=""f"" select=""string(.)""/></xsl:call-template></td></tr>
                        </xsl:for-each>
                        <xsl:for-each select=""*[local-name()='OpisPlatnosci']""><tr><th>Forma płatności:</th><td><xsl:value-of select="".""/></td></tr></xsl:for-each>
                        <xsl:for-each select=""*[local-name()='RachunekBankowy' or local-name()='RachunekBankowyFaktora']"">
                            <tr><th>Rachunek bankowy<xsl:if test=""local-name()='RachunekBankowyFaktora'""> faktora</xsl:if>:</th>
                                <td><b><xsl:value-of select=""*[local-name()='NrRB']""/></b>
                                    <xsl:for-each select=""*[local-name()='SWIFT' or local-name()='NazwaBanku' or local-name()='OpisRachunku']"">, <xsl:value-of select="".""/></xsl:for-each></td></tr>
                        </xsl:for-each>
                        <xsl:if test=""*[local-name()='Zaplacono']=1"">
                            <tr><th>Zapłacono:</th><td><xsl:value-of select=""*[local-name()='DataZaplaty']""/></td></tr>
                        </xsl:if>
                        <xsl:for-each select=""*[local-name()='ZaplataCzesciowa']"">
                            <tr><th>Zapłata częściowa:</th><td><xsl:value-of select=""format-number(*[local-name()='KwotaZaplatyCzesciowej'], '# ##0,00', 'pl')""/> (<xsl:value-of select=""*[local-name()='DataZaplatyCzesciowej']""/>)</td></tr>
                        </xsl:for-each>
                    </table>
                </xsl:for-each>

                <xsl:if test=""$fa/*[local-name()='DodatkowyOpis']"">
                    <h2>Informacje dodatkowe</h2>
                    <table class=""tab"">
                        <xsl:for-each select=""$fa/*[local-name()='DodatkowyOpis']"">
                            <tr><th><xsl:value-of select=""*[local-name()='Klucz']""/></th><td><xsl:value-of select=""*[local-name()='Wartosc']""/></td></tr>
                        </xsl:for-each>
                    </table>
                </xsl:if>

                <xsl:for-each select=""*/*[local-name()='Stopka']"">
                    <h2>Stopka faktury</h2>
                    <xsl:for-each select=""*[local-name()='Informacje']/*[local-name()='StopkaFaktury']""><p><xsl:value-of select="".""/></p></xsl:for-each>
                    <xsl:for-each select=""*[local-name()='Rejestry']/*"">
                        <span><xsl:if test=""local-name()!='PelnaNazwa'""><xsl:value-of select=""local-name()""/>: </xsl:if><xsl:value-of select="".""/>&#160;&#160;</span>
                    </xsl:for-each>
                </xsl:for-each>

                <xsl:comment>QR_PLACEHOLDER</xsl:comment>
            </body>
        </html>
    </xsl:template>

    <xsl:template match=""*[local-name()='Podmiot1' or local-name()='Podmiot2' or local-name()='Podmiot3']"">
        <div class=""podmiot"">
            <h2>
                <xsl:choose>
                    <xsl:when test=""local-name()='Podmiot1'"">Sprzedawca</xsl:when>
                    <xsl:when test=""local-name()='Podmiot2'"">Nabywca</xsl:when>
                    <xsl:otherwise>Podmiot trzeci<xsl:call-template name=""rola""><xsl:with-param name=""r"" select=""string(*[local-name()='Rola'])""/></xsl:call-template>
                        <xsl:for-each select=""*[local-name()='OpisRoli']""> – <xsl:value-of select="".""/></xsl:for-each></xsl:otherwise>
                </xsl:choose>
            </h2>
            <xsl:for-each select=""*[local-name()='DaneIdentyfikacyjne']"">
                <div class=""nazwa""><xsl:value-of select=""*[local-name()='Nazwa']""/></div>
                <xsl:for-each select=""*[local-name()='NIP' or local-name()='IDWew' or local-name()='NrVatUE' or local-name()='NrID' or local-name()='BrakID']"">
                    <div>
                        <xsl:choose>
                            <xsl:when test=""local-name()='NIP'"">NIP: <xsl:value-of select="".""/></xsl:when>
                            <xsl:when test=""local-name()='IDWew'"">Identyfikator wewnętrzny: <xsl:value-of select="".""/></xsl:when>
                            <xsl:when test=""local-name()='NrVatUE'"">Numer VAT UE: <xsl:value-of select=""concat(../*[local-name()='KodUE'], .)""/></xsl:when>
                            <xsl:when test=""local-name()='NrID'"">Identyfikator podatkowy: <xsl:value-of select=""normalize-space(concat(../*[local-name()='KodKraju'], ' ', .))""/></xsl:when>
                            <xsl:otherwise>Brak identyfikatora podatkowego</xsl:otherwise>
                        </xsl:choose>
                    </div>
                </xsl:for-each>
            </xsl:for-each>
            <xsl:for-each select=""*[local-name()='Adres']"">
                <div><xsl:value-of select=""*[local-name()='AdresL1']""/></div>
                <div><xsl:value-of select=""*[local-name()='AdresL2']""/></div>
                <xsl:if test=""*[local-name()='KodKraju'] != 'PL'""><div><xsl:value-of select=""*[local-name()='KodKraju']""/></div></xsl:if>
            </xsl:for-each>
            <xsl:for-each select=""*[local-name()='DaneKontaktowe']/*"">
                <div><xsl:choose><xsl:when test=""local-name()='Email'"">E-mail: </xsl:when><xsl:otherwise>Tel.: </xsl:otherwise></xsl:choose><xsl:value-of select="".""/></div>
            </xsl:for-each>
            <xsl:for-each select=""*[local-name()='NrKlienta']""><div>Nr klienta: <xsl:value-of select="".""/></div></xsl:for-each>
            <xsl:for-each select=""*[local-name()='Udzial']""><div>Udział: <xsl:value-of select="".""/>%</div></xsl:for-each>
        </div>
    </xsl:template>

    <xsl:template match=""*[local-name()='P_12']"">
        <xsl:value-of select="".""/><xsl:if test=""string(number(.)) != 'NaN'"">%</xsl:if>
    </xsl:template>

    <xsl:template name=""rodzaj"">
        <xsl:param name=""r""/>
        <xsl:choose>
            <xsl:when test=""$r='KOR'"">Faktura korygująca</xsl:when>
            <xsl:when test=""$r='ZAL'"">Faktura zaliczkowa</xsl:when>
            <xsl:when test=""$r='ROZ'"">Faktura rozliczeniowa</xsl:when>
            <xsl:when test=""$r='UPR'"">Faktura uproszczona</xsl:when>
            <xsl:when test=""$r='KOR_ZAL'"">Faktura korygująca fakturę zaliczkową</xsl:when>
            <xsl:when test=""$r='KOR_ROZ'"">Faktura korygująca fakturę rozliczeniową</xsl:when>
            <xsl:otherwise>Faktura VAT</xsl:otherwise>
        </xsl:choose>
    </xsl:template>

    <xsl:template name=""stawka"">
        <xsl:param name=""k""/>
        <xsl:choose>
            <xsl:when test=""$k='1'"">Stawka podstawowa 23% (22%)</xsl:when>
            <xsl:when test=""$k='2'"">Stawka obniżona 8% (7%)</xsl:when>
            <xsl:when test=""$k='3'"">Stawka obniżona 5%</xsl:when>
            <xsl:when test=""$k='4'"">Ryczałt dla taksówek osobowych</xsl:when>
            <xsl:when test=""$k='5'"">Procedura szczególna OSS</xsl:when>
            <xsl:when test=""$k='6_1'"">Stawka 0% – dostawa krajowa</xsl:when>
            <xsl:when test=""$k='6_2'"">Stawka 0% – wewnątrzwspólnotowa dostawa towarów</xsl:when>
            <xsl:when test=""$k='6_3'"">Stawka 0% – eksport towarów</xsl:when>
            <xsl:when test=""$k='7'"">Zwolnione z podatku</xsl:when>
            <xsl:when test=""$k='8'"">Niepodlegające opodatkowaniu w kraju</xsl:when>
            <xsl:when test=""$k='9'"">Usługi z art. 100 ust. 1 pkt 4 ustawy</xsl:when>
            <xsl:when test=""$k='10'"">Odwrotne obciążenie</xsl:when>
            <xsl:when test=""$k='11'"">Procedura marży</xsl:when>
            <xsl:otherwise>P_13_<xsl:value-of select=""$k""/></xsl:otherwise>
        </xsl:choose>
    </xsl:template>

    <xsl:template name=""forma"">
        <xsl:param name=""f""/>
        <xsl:choose>
            <xsl:when test=""$f='1'"">gotówka</xsl:when>
            <xsl:when test=""$f='2'"">karta</xsl:when>
            <xsl:when test=""$f='3'"">bon</xsl:when>
            <xsl:when test=""$f='4'"">czek</xsl:when>
            <xsl:when test=""$f='5'"">kredyt</xsl:when>
            <xsl:when test=""$f='6'"">przelew</xsl:when>
            <xsl:when test=""$f='7'"">płatność mobilna</xsl:when>
            <xsl:otherwise><xsl:value-of select=""$f""/></xsl:otherwise>
        </xsl:choose>
    </xsl:template>

    <xsl:template name=""rola"">
        <xsl:param name=""r""/>
        <xsl:choose>
            <xsl:when test=""$r='1'""> – faktor</xsl:when>
            <xsl:when test=""$r='2'""> – odbiorca</xsl:when>
            <xsl:when test=""$r='3'""> – podmiot pierwotny</xsl:when>
            <xsl:when test=""$r='4'""> – dodatkowy nabywca</xsl:when>
            <xsl:when test=""$r='5'""> – wystawca faktury</xsl:when>
            <xsl:when test=""$r='6'""> – dokonujący płatności</xsl:when>
            <xsl:when test=""$r='7'""> – JST wystawca</xsl:when>
            <xsl:when test=""$r='8'""> – JST odbiorca</xsl:when>
            <xsl:when test=""$r='9'""> – członek grupy VAT wystawca</xsl:when>
            <xsl:when test=""$r='10'""> – członek grupy VAT odbiorca</xsl:when>
            <xsl:when test=""$r='11'""> – pracownik</xsl:when>
        </xsl:choose>
    </xsl:template>
</xsl:stylesheet>";
    }
}
