/*
 * Maps one row of the KSEF table to an entity whose column values are kept in the _data store and
 * reached through typed get and set wrappers keyed by property name. The constructor seeds a
 * default for each scalar column and then resets modified-column tracking. SelectSQL builds the
 * query that reads every mapped column, with optional filters by ID, by IDKSEFKONF or by a raw SQL
 * fragment. GetVerificationUrl combines the seller NIP, the issue date and the hash into a link.
 * GenHtml uses that link while turning the stored invoice XML into an HTML page: it runs the XSLT
 * stylesheet, fills markers in the output with the KSeF number, a generator tag and a QR-code
 * block, and stores the page in Html.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System;
using System.Reflection;
using Net.Codecrete.QrCodeGenerator;
using System.Xml.Xsl;
using System.Xml;

namespace ZalleVia.Entities
{
    [Table("KSEF")]
    public partial class Ksef: DbEntity
    {
        /// <summary>
        /// Order matters here: defaults are written into _data first and only then is
        /// modified-column state reset, so the starting values are not left marked as changes on a
        /// freshly built entity.
        /// </summary>
        public Ksef()
        {
            InitAutoDefaultValues();
            ResetModifiedColumns();
        }

        /// <summary>
        /// Seeds one value for every column in the SELECT list except ID and the three binary
        /// columns XML, PDF and HTML, which get no default here. Most ID references and both role
        /// columns start at -1. Type, kind and format codes, flags and counters start at 0, and
        /// text columns start empty.
        /// </summary>
        private void InitAutoDefaultValues()
        {
            // AUTO DEFAULT VALUES	
            _data["IDKSEFKONF"]=-1;
            _data["NUMERKSEF"]=string.Empty;
            _data["NUMERFV"]=string.Empty;
            _data["IDTYPU"]=0;
            // All date columns except DATADOD share this one fixed early value as their starting
            // point.
            _data["DATAWYSTAWIENIA"]=new DateTime(1899, 12, 30, 0, 0, 0);
            _data["DATAPRZYJECIA"]=new DateTime(1899, 12, 30, 0, 0, 0);
            _data["DATANADANIA"]=new DateTime(1899, 12, 30, 0, 0, 0);
            _data["DATAZAPISU"]=new DateTime(1899, 12, 30, 0, 0, 0);
            _data["SPRZEDAWCANIP"]=string.Empty;
            _data["SPRZEDAWCANAZWA"]=string.Empty;
            _data["KUPUJACYIDENTTYPE"]=0;
            _data["KUPUJACYIDENTVALUE"]=string.Empty;
            _data["KUPUJACYNAZWA"]=string.Empty;
            _data["INNYIDENTTYPE"]=0;
            _data["INNYIDENTVALUE"]=string.Empty;
            _data["INNYNAZWA"]=string.Empty;
            _data["INNYROLA"]=-1;
            _data["UPOWAZNIONYNIP"]=string.Empty;
            _data["UPOWAZNIONYNAZWA"]=string.Empty;
            _data["UPOWAZNIONYROLA"]=-1;
            _data["NETTO"]=0.0;
            _data["VAT"]=0.0;
            _data["BRUTTO"]=0.0;
            _data["SUMAOBCIAZEN"]=0.0;
            _data["SUMAODLICZEN"]=0.0;
            _data["IDRODZAJ"]=0;
            _data["WALUTA"]=string.Empty;
            _data["IDFORMAT"]=0;
            _data["ONLINE"]=0;
            _data["SAMOFAKTUROWANIE"]=0;
            _data["ZALACZNIKI"]=0;
            _data["HASHCODE"]=string.Empty;
            _data["HASHCODEKOR"]=string.Empty;
            // Each size column starts at 0, while its matching binary column is left without a
            // default.
            _data["XMLSIZE"]=0;
            _data["PDFSIZE"]=0;
            _data["HTMLSIZE"]=0;
            _data["IDWALUTY"]=-1;
            _data["IDKONTRAHENTA"]=-1;
            _data["IDODBIORCY"]=-1;
            _data["IDKONTRAHENTAPOWIAZANEGO"]=-1;
            _data["IDETAPU"]=-1;
            _data["IDOPERATORA"]=-1;
            _data["IDGRUPY"]=-1;
            _data["IDSTATUS"]=-1;
            _data["OPIS"]=string.Empty;
            _data["OPCJE"]=0;
            // DATADOD is the only default that depends on when the constructor runs. It takes
            // local clock time, not UTC.
            _data["DATADOD"]=DateTime.Now;
            _data["DATAMOD"]=new DateTime(1899, 12, 30, 0, 0, 0);
            _data["UKRYTY"]=0;
            _data["DATAUKR"]=new DateTime(1899, 12, 30, 0, 0, 0);
        }
        
        public override string GeneratorName => "KSEF_ID";


        /// <summary>
        /// Each column property below follows one pattern. The Column attribute names the database
        /// column, Required and MaxLength state its constraints, and the getter and setter pass the
        /// property name to GetValue and SetValue as the key.
        /// </summary>
        [Column("IDKSEFKONF")]
        [Required]
        public int Idksefkonf
        {
            get => GetValue<int>("Idksefkonf");
            set => SetValue("Idksefkonf", value);
        }

        [Column("NUMERKSEF")]
        [Required]
        [MaxLength(50)]
        public string Numerksef
        {
            get => GetValue<string>("Numerksef");
            set => SetValue("Numerksef", value);
        }

        [Column("NUMERFV")]
        [Required]
        [MaxLength(250)]
        public string Numerfv
        {
            get => GetValue<string>("Numerfv");
            set => SetValue("Numerfv", value);
        }

        [Column("IDTYPU")]
        [Required]
        public int Idtypu
        {
            get => GetValue<int>("Idtypu");
            set => SetValue("Idtypu", value);
        }

        [Column("DATAWYSTAWIENIA")]
        [Required]
        public DateTime Datawystawienia
        {
            get => GetValue<DateTime>("Datawystawienia");
            set => SetValue("Datawystawienia", value);
        }

        [Column("DATAPRZYJECIA")]
        [Required]
        public DateTime Dataprzyjecia
        {
            get => GetValue<DateTime>("Dataprzyjecia");
            set => SetValue("Dataprzyjecia", value);
        }

        [Column("DATANADANIA")]
        [Required]
        public DateTime Datanadania
        {
            get => GetValue<DateTime>("Datanadania");
            set => SetValue("Datanadania", value);
        }

        [Column("DATAZAPISU")]
        [Required]
        public DateTime Datazapisu
        {
            get => GetValue<DateTime>("Datazapisu");
            set => SetValue("Datazapisu", value);
        }

        [Column("SPRZEDAWCANIP")]
        [Required]
        [MaxLength(20)]
        public string Sprzedawcanip
        {
            get => GetValue<string>("Sprzedawcanip");
            set => SetValue("Sprzedawcanip", value);
        }

        [Column("SPRZEDAWCANAZWA")]
        [Required]
        [MaxLength(250)]
        public string Sprzedawcanazwa
        {
            get => GetValue<string>("Sprzedawcanazwa");
            set => SetValue("Sprzedawcanazwa", value);
        }

        [Column("KUPUJACYIDENTTYPE")]
        [Required]
        public int Kupujacyidenttype
        {
            get => GetValue<int>("Kupujacyidenttype");
            set => SetValue("Kupujacyidenttype", value);
        }

        [Column("KUPUJACYIDENTVALUE")]
        [Required]
        [MaxLength(50)]
        public string Kupujacyidentvalue
        {
            get => GetValue<string>("Kupujacyidentvalue");
            set => SetValue("Kupujacyidentvalue", value);
        }

        [Column("KUPUJACYNAZWA")]
        [Required]
        [MaxLength(250)]
        public string Kupujacynazwa
        {
            get => GetValue<string>("Kupujacynazwa");
            set => SetValue("Kupujacynazwa", value);
        }

        [Column("INNYIDENTTYPE")]
        [Required]
        public int Innyidenttype
        {
            get => GetValue<int>("Innyidenttype");
            set => SetValue("Innyidenttype", value);
        }

        [Column("INNYIDENTVALUE")]
        [Required]
        [MaxLength(50)]
        public string Innyidentvalue
        {
            get => GetValue<string>("Innyidentvalue");
            set => SetValue("Innyidentvalue", value);
        }

        [Column("INNYNAZWA")]
        [Required]
        [MaxLength(250)]
        public string Innynazwa
        {
            get => GetValue<string>("Innynazwa");
            set => SetValue("Innynazwa", value);
        }

        [Column("INNYROLA")]
        [Required]
        public int Innyrola
        {
            get => GetValue<int>("Innyrola");
            set => SetValue("Innyrola", value);
        }

        [Column("UPOWAZNIONYNIP")]
        [Required]
        [MaxLength(20)]
        public string Upowaznionynip
        {
            get => GetValue<string>("Upowaznionynip");
            set => SetValue("Upowaznionynip", value);
        }

        [Column("UPOWAZNIONYNAZWA")]
        [Required]
        [MaxLength(250)]
        public string Upowaznionynazwa
        {
            get => GetValue<string>("Upowaznionynazwa");
            set => SetValue("Upowaznionynazwa", value);
        }

        [Column("UPOWAZNIONYROLA")]
        [Required]
        public int Upowaznionyrola
        {
            get => GetValue<int>("Upowaznionyrola");
            set => SetValue("Upowaznionyrola", value);
        }

        /// <summary>
        /// Amounts are decimal columns. NETTO, VAT and BRUTTO are stored independently, and nothing
        /// in this class derives one from the others.
        /// </summary>
        [Column("NETTO")]
        [Required]
        public decimal Netto
        {
            get => GetValue<decimal>("Netto");
            set => SetValue("Netto", value);
        }

        [Column("VAT")]
        [Required]
        public decimal Vat
        {
            get => GetValue<decimal>("Vat");
            set => SetValue("Vat", value);
        }

        [Column("BRUTTO")]
        [Required]
        public decimal Brutto
        {
            get => GetValue<decimal>("Brutto");
            set => SetValue("Brutto", value);
        }

        [Column("SUMAOBCIAZEN")]
        [Required]
        public decimal Sumaobciazen
        {
            get => GetValue<decimal>("Sumaobciazen");
            set => SetValue("Sumaobciazen", value);
        }

        [Column("SUMAODLICZEN")]
        [Required]
        public decimal Sumaodliczen
        {
            get => GetValue<decimal>("Sumaodliczen");
            set => SetValue("Sumaodliczen", value);
        }

        [Column("IDRODZAJ")]
        [Required]
        public int Idrodzaj
        {
            get => GetValue<int>("Idrodzaj");
            set => SetValue("Idrodzaj", value);
        }

        /// <summary>
        /// Holds at most three characters. IDWALUTY holds a separate numeric reference alongside
        /// it.
        /// </summary>
        [Column("WALUTA")]
        [Required]
        [MaxLength(3)]
        public string Waluta
        {
            get => GetValue<string>("Waluta");
            set => SetValue("Waluta", value);
        }

        [Column("IDFORMAT")]
        [Required]
        public int Idformat
        {
            get => GetValue<int>("Idformat");
            set => SetValue("Idformat", value);
        }

        [Column("ONLINE")]
        [Required]
        public int Online
        {
            get => GetValue<int>("Online");
            set => SetValue("Online", value);
        }

        [Column("SAMOFAKTUROWANIE")]
        [Required]
        public int Samofakturowanie
        {
            get => GetValue<int>("Samofakturowanie");
            set => SetValue("Samofakturowanie", value);
        }

        [Column("ZALACZNIKI")]
        [Required]
        public int Zalaczniki
        {
            get => GetValue<int>("Zalaczniki");
            set => SetValue("Zalaczniki", value);
        }

        /// <summary>
        /// GetVerificationUrl treats this value as standard Base64 text and rewrites its '+', '/'
        /// and '=' characters before placing it in a URL.
        /// </summary>
        [Column("HASHCODE")]
        [Required]
        [MaxLength(50)]
        public string Hashcode
        {
            get => GetValue<string>("Hashcode");
            set => SetValue("Hashcode", value);
        }

        [Column("HASHCODEKOR")]
        [Required]
        [MaxLength(50)]
        public string Hashcodekor
        {
            get => GetValue<string>("Hashcodekor");
            set => SetValue("Hashcodekor", value);
        }

        /// <summary>
        /// XML, PDF and HTML are the only nullable columns without Required. Each has a matching
        /// size column that is stored separately and is not updated by its setter.
        /// </summary>
        [Column("XML")]
        public byte[]? Xml
        {
            get => GetValue<byte[]?>("Xml");
            set => SetValue("Xml", value);
        }

        [Column("XMLSIZE")]
        [Required]
        public int Xmlsize
        {
            get => GetValue<int>("Xmlsize");
            set => SetValue("Xmlsize", value);
        }

        [Column("PDF")]
        public byte[]? Pdf
        {
            get => GetValue<byte[]?>("Pdf");
            set => SetValue("Pdf", value);
        }

        [Column("PDFSIZE")]
        [Required]
        public int Pdfsize
        {
            get => GetValue<int>("Pdfsize");
            set => SetValue("Pdfsize", value);
        }

        /// <summary>
        /// GenHtml writes this column from the transformed XML and overwrites whatever it held
        /// before.
        /// </summary>
        [Column("HTML")]
        public byte[]? Html
        {
            get => GetValue<byte[]?>("Html");
            set => SetValue("Html", value);
        }

        [Column("HTMLSIZE")]
        [Required]
        public int Htmlsize
        {
            get => GetValue<int>("Htmlsize");
            set => SetValue("Htmlsize", value);
        }

        [Column("IDWALUTY")]
        [Required]
        public int Idwaluty
        {
            get => GetValue<int>("Idwaluty");
            set => SetValue("Idwaluty", value);
        }

        [Column("IDKONTRAHENTA")]
        [Required]
        public int Idkontrahenta
        {
            get => GetValue<int>("Idkontrahenta");
            set => SetValue("Idkontrahenta", value);
        }

        [Column("IDKONTRAHENTAPOWIAZANEGO")]
        [Required]
        public int Idkontrahentapowiazanego
        {
            get => GetValue<int>("Idkontrahentapowiazanego");
            set => SetValue("Idkontrahentapowiazanego", value);
        }

        [Column("IDODBIORCY")]
        [Required]
        public int Idodbiorcy
        {
            get => GetValue<int>("Idodbiorcy");
            set => SetValue("Idodbiorcy", value);
        }

        [Column("IDETAPU")]
        [Required]
        public int Idetapu
        {
            get => GetValue<int>("Idetapu");
            set => SetValue("Idetapu", value);
        }

        [Column("IDOPERATORA")]
        [Required]
        public int Idoperatora
        {
            get => GetValue<int>("Idoperatora");
            set => SetValue("Idoperatora", value);
        }

        [Column("IDGRUPY")]
        [Required]
        public int Idgrupy
        {
            get => GetValue<int>("Idgrupy");
            set => SetValue("Idgrupy", value);
        }

        [Column("IDSTATUS")]
        [Required]
        public int Idstatus
        {
            get => GetValue<int>("Idstatus");
            set => SetValue("Idstatus", value);
        }

        /// <summary>
        /// Required, but unlike the other text columns it has no MaxLength limit.
        /// </summary>
        [Column("OPIS")]
        [Required]
        public string Opis
        {
            get => GetValue<string>("Opis");
            set => SetValue("Opis", value);
        }

        [Column("OPCJE")]
        [Required]
        public int Opcje
        {
            get => GetValue<int>("Opcje");
            set => SetValue("Opcje", value);
        }

        [Column("DATADOD")]
        [Required]
        public DateTime Datadod
        {
            get => GetValue<DateTime>("Datadod");
            set => SetValue("Datadod", value);
        }

        [Column("DATAMOD")]
        [Required]
        public DateTime Datamod
        {
            get => GetValue<DateTime>("Datamod");
            set => SetValue("Datamod", value);
        }

        [Column("UKRYTY")]
        [Required]
        public int Ukryty
        {
            get => GetValue<int>("Ukryty");
            set => SetValue("Ukryty", value);
        }

        [Column("DATAUKR")]
        [Required]
        public DateTime Dataukr
        {
            get => GetValue<DateTime>("Dataukr");
            set => SetValue("Dataukr", value);
        }

        
        public override int TableId => 127;

        public override string SelectSQL(params (string, object)[] p) => $@"
SELECT 
ID,
IDKSEFKONF,
NUMERKSEF,
NUMERFV,
IDTYPU,
DATAWYSTAWIENIA,
DATAPRZYJECIA,
DATANADANIA,
DATAZAPISU,
SPRZEDAWCANIP,
SPRZEDAWCANAZWA,
KUPUJACYIDENTTYPE,
KUPUJACYIDENTVALUE,
KUPUJACYNAZWA,
INNYIDENTTYPE,
INNYIDENTVALUE,
INNYNAZWA,
INNYROLA,
UPOWAZNIONYNIP,
UPOWAZNIONYNAZWA,
UPOWAZNIONYROLA,
NETTO,
VAT,
BRUTTO,
SUMAOBCIAZEN,
SUMAODLICZEN,
IDRODZAJ,
WALUTA,
IDFORMAT,
ONLINE,
SAMOFAKTUROWANIE,
ZALACZNIKI,
HASHCODE,
HASHCODEKOR,
XML,
XMLSIZE,
PDF,
PDFSIZE,
HTML,
HTMLSIZE,
IDWALUTY,
IDKONTRAHENTA,
IDKONTRAHENTAPOWIAZANEGO,
IDODBIORCY,
IDETAPU,
IDOPERATORA,
IDGRUPY,
IDSTATUS,
OPIS,
OPCJE,
DATADOD,
DATAMOD,
UKRYTY,
DATAUKR
FROM KSEF
WHERE 0=0
{(p.HasParam("ID") ? "AND ID = @ID" : "")}
{(p.HasParam("IDKSEFKONF") ? "AND IDKSEFKONF = @IDKSEFKONF" : "")}
{(p.HasParam("SQL") ? $"AND ({p.GetParam("SQL")})" : "")}
";

        /// <summary>
        /// Builds the link as qrlink, then seller NIP, '/', issue date, '/', hash. qrlink is used
        /// as a raw prefix with nothing added, so it must already end with whatever separator
        /// should come before the NIP.
        /// </summary>
        public string GetVerificationUrl(string qrlink)
        {
            // Converts standard Base64 to its URL-safe form: '+' becomes '-', '/' becomes '_', and
            // trailing '=' padding is dropped. For example, ab+/cd== becomes ab-_cd, which can sit
            // in a path segment without escaping.
            var hash = Hashcode.Replace('+', '-').Replace('/', '_').TrimEnd('=');
            // Two-digit day, two-digit month and four-digit year joined by dashes. In a custom
            // format '-' is a literal character, so the date segment never contains a '/' that
            // would split the path.
            var dt = Datawystawienia.ToString("dd-MM-yyyy");
            return $"{qrlink}{Sprzedawcanip}/{dt}/{hash}";
        }


        /// <summary>
        /// Produces the HTML view of the stored invoice. It transforms Xml with the XSLT
        /// stylesheet, replaces three markers in the output and stores the result as UTF-8 in Html.
        /// A marker absent from the output is left as it is, because string.Replace changes nothing
        /// when it finds no match.
        /// </summary>
        public void GenHtml(string qrlink)
        {          
            // Returning here leaves Html exactly as it was, so an earlier page is not cleared.
            if(Xml.IsEmpty())
                return;

            // A new transform is created and the stylesheet compiled on every call; nothing is
            // kept between calls.
            XslCompiledTransform transform = new XslCompiledTransform();

            // Załaduj szablon XSLT
            using (StringReader stringReader = new StringReader(XSLT))
            using (XmlReader xmlReader = XmlReader.Create(stringReader))
            {
                transform.Load(xmlReader);
            }

            string? ss = string.Empty;
            // The transform reads the bytes returned by RepairedXml, not Xml directly. Output goes
            // to an in-memory stream so it can be edited as a string afterwards.
            using (MemoryStream strm = new MemoryStream(Xml.RepairedXml()))
            using (MemoryStream outs = new MemoryStream())
            {                
                // Passing null for the argument list runs the stylesheet with no XSLT parameters.
                transform.Transform(XmlReader.Create(strm), null, outs);
                // The output is decoded as UTF-8 for the string replacements and encoded back as
                // UTF-8 at the end.
                ss = Encoding.UTF8.GetString(outs.ToArray());
            }

            // Label and value spans carrying the KSeF number, placed where the stylesheet left the
            // header marker.
            var s = @"<span class=""label-data-info--name"">Numer KSEF:</span><span class=""label-data-info--value"">" + Numerksef + "</span>";
            var placeholder = "<!--KSEF_HEADER_PLACEHOLDER-->";
            ss = ss.Replace(placeholder, s);
            // The stylesheet's fixed generator meta tag is replaced with one naming the entry
            // assembly, its version, the process bitness and the build date. Where there is no
            // entry assembly or no build date, the ?. operators yield null and interpolation
            // renders those parts as empty text.
            placeholder = @"<meta name=""generator"" content=""QuabeRa""/>";
            s = @$"<meta name=""generator"" content=""{Assembly.GetEntryAssembly()?.GetName().Name} {Assembly.GetEntryAssembly()?.GetName().Version} {(Environment.Is64BitProcess ? "x64" : "x86")} ({BuildDateAttribute.GetBuildDate()?.ToString("yyyy.MM.dd HH:mm")})""/>";
            ss = ss.Replace(placeholder, s);
            
            // Encodes the same verification URL that the link below shows, at medium error
            // correction, and renders it as SVG with a border of zero modules.
            var svgQrCode1 = QrCode.EncodeText(GetVerificationUrl(qrlink), QrCode.Ecc.Medium).ToSvgString(0); 

            // Block that replaces the QR marker. The SVG code and the KSeF number sit on the left.
            // On the right is a clickable copy of the same verification URL for readers who cannot
            // scan the code. GetVerificationUrl is called again for the href and the link text and
            // returns the same string each time.
            string s2 = $@"
<div style='font-family: ""Segoe UI"", Tahoma, sans-serif; width: 100%; clear: both; margin-top: 10px;'>
    <div style='float: left; width: 100%; margin-bottom: 5px;'>
        <p style='font-weight: 700; font-size: 0.75rem; color: #343a40; margin: 0 0 10px 0;'>Sprawdź, czy Twoja faktura znajduje się w KSeF!</p>
    </div>    
    <div style='float: left; width: 150px; text-align: left;'>
        <div style='width: 130px; height: 130px;'>{svgQrCode1}</div>
        <div style='font-size: 0.55rem; font-weight: 600; margin-top: 8px; color: #343a40; line-height: 1.1;'>{Numerksef}</div>
    </div>
    <div style='margin-left: 160px; padding-top: 2px;'>
        <p style='font-size: 0.562rem; font-weight: 600; color: #343a40; margin: 0 0 4px 0;'>
            Nie możesz zeskanować kodu z obrazka? Kliknij w link weryfikacyjny i przejdź do weryfikacji faktury!
        </p>
        <a href='{GetVerificationUrl(qrlink)}' style='font-size: 0.562rem; color: #0000EE; text-decoration: underline; word-break: break-all; display: block; line-height: 1.2;'>
            {GetVerificationUrl(qrlink)}
        </a>
    </div>    
    <div style='clear: both;'></div>
</div>";

            // The QR marker is replaced last, after the header and generator markers have been
            // filled.
            placeholder = "<!--QR_PLACEHOLDER-->";
            ss = ss.Replace(placeholder, s2);
            // Replaces any earlier Html with the newly built page as UTF-8 bytes.
            Html = Encoding.UTF8.GetBytes(ss);
        }


    }
}
