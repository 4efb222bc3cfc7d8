/*
 * Maps one row of the KONTAKTY table onto an entity whose column values are kept in the base
 * class's _data store and read or written through GetValue and SetValue. The constructor seeds
 * defaults for a few columns and then resets modified-column tracking, in that order. SelectSQL
 * builds the read query. It always leaves out rows whose USUNIETY is nonzero, and it narrows by ID
 * or IDKONTRAHENTA only when those parameters are passed. The DynamicParam properties at the end
 * pair a local id property with the ID of a related Kontrahent or Slownik entity.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System;
using System.ComponentModel.DataAnnotations;
using FirebirdSql.Data.FirebirdClient;

namespace ZalleVia.Entities
{
  [Table("KONTAKTY")]
  public class Kontakty : DbEntity
  {
    public Kontakty()
      : base()
    {
      // Defaults are stored first so that a new entity already holds values for these columns,
      // including the Required IDKONTRAHENTA and GLOWNY.
      this.InitAutoDefaultValues();
      // Runs after the defaults so that a fresh entity starts with its modified-column state
      // reset, whatever the default writes did; swapping the two calls would give up that
      // guarantee.
      this.ResetModifiedColumns();
    }


    /// <summary>
    /// Writes straight into _data instead of going through the property setters. IDDZIALU and
    /// IDADRESUEMAIL start at -1, the other three numeric columns here start at 0, and the three
    /// PROSTYTELEFON columns start as empty strings. Every other column gets no entry here.
    /// </summary>
    private void InitAutoDefaultValues()
    {
      _data["IDKONTRAHENTA"] = 0;
      _data["GLOWNY"] = 0;
      _data["IDDZIALU"] = -1;
      _data["IDADRESUEMAIL"] = -1;
      _data["ZGODANAINFORMACJE"] = 0;
      _data["PROSTYTELEFON1"] = String.Empty;
      _data["PROSTYTELEFON2"] = String.Empty;
      _data["PROSTYTELEFONKOMORKOWY"] = String.Empty;
    }

    /// <summary>
    /// Names the Firebird generator the base class is pointed to for this table; the string has to
    /// match a generator that exists in the database.
    /// </summary>
    public override string GeneratorName { get => "KONTAKTY_ID"; }


  #region FIELDS
    /// <summary>
    /// Each property pairs a Column mapping with a getter and setter keyed by the property's own
    /// name. Where a MaxLength attribute is present, it records the column's length limit as a
    /// DataAnnotations constraint; this class does not check it itself.
    /// </summary>
    [Column("STANOWISKO")]
    [MaxLength(250)]
    public string Stanowisko
    {
      get { return GetValue<string>("Stanowisko"); }
      set { SetValue("Stanowisko", value); }
    }

    [Column("TELEFON1")]
    [MaxLength(20)]
    public string Telefon1
    {
      get { return GetValue<string>("Telefon1"); }
      set { SetValue("Telefon1", value); }
    }

    [Column("TELEFON2")]
    [MaxLength(20)]
    public string Telefon2
    {
      get { return GetValue<string>("Telefon2"); }
      set { SetValue("Telefon2", value); }
    }

    [Column("FAX")]
    [MaxLength(20)]
    public string Fax
    {
      get { return GetValue<string>("Fax"); }
      set { SetValue("Fax", value); }
    }

    [Column("TELEFONKOMORKOWY")]
    [MaxLength(20)]
    public string Telefonkomorkowy
    {
      get { return GetValue<string>("Telefonkomorkowy"); }
      set { SetValue("Telefonkomorkowy", value); }
    }

    [Column("STATUS")]
    public int Status
    {
      get { return GetValue<int>("Status"); }
      set { SetValue("Status", value); }
    }

    [Column("EDIT")]
    public int Edit
    {
      get { return GetValue<int>("Edit"); }
      set { SetValue("Edit", value); }
    }

    [Column("USUNIETY")]
    public int Usuniety
    {
      get { return GetValue<int>("Usuniety"); }
      set { SetValue("Usuniety", value); }
    }

    [Column("DATAWPISU")]
    public DateTime Datawpisu
    {
      get { return GetValue<DateTime>("Datawpisu"); }
      set { SetValue("Datawpisu", value); }
    }

    [Column("IDOPERATORA")]
    public int Idoperatora
    {
      get { return GetValue<int>("Idoperatora"); }
      set { SetValue("Idoperatora", value); }
    }

    /// <summary>
    /// Marked Required, and the constructor sets it to 0, so even an entity never assigned a
    /// contractor carries a value here.
    /// </summary>
    [Column("IDKONTRAHENTA")]
    [Required]
    public int Idkontrahenta
    {
      get { return GetValue<int>("Idkontrahenta"); }
      set { SetValue("Idkontrahenta", value); }
    }

    /// <summary>
    /// Also Required and set to 0 by the constructor.
    /// </summary>
    [Column("GLOWNY")]
    [Required]
    public int Glowny
    {
      get { return GetValue<int>("Glowny"); }
      set { SetValue("Glowny", value); }
    }

    [Column("DECYZYJNOSC")]
    [MaxLength(250)]
    public string Decyzyjnosc
    {
      get { return GetValue<string>("Decyzyjnosc"); }
      set { SetValue("Decyzyjnosc", value); }
    }

    [Column("ARC")]
    public int Arc
    {
      get { return GetValue<int>("Arc"); }
      set { SetValue("Arc", value); }
    }

    [Column("KONTAKT")]
    [MaxLength(80)]
    public string Kontakt
    {
      get { return GetValue<string>("Kontakt"); }
      set { SetValue("Kontakt", value); }
    }

    [Column("EMAIL")]
    [MaxLength(80)]
    public string Email
    {
      get { return GetValue<string>("Email"); }
      set { SetValue("Email", value); }
    }

    [Column("SYNC")]
    public int Sync
    {
      get { return GetValue<int>("Sync"); }
      set { SetValue("Sync", value); }
    }

    [Column("LOGIN")]
    [MaxLength(80)]
    public string Login
    {
      get { return GetValue<string>("Login"); }
      set { SetValue("Login", value); }
    }

    [Column("HASLO")]
    [MaxLength(50)]
    public string Haslo
    {
      get { return GetValue<string>("Haslo"); }
      set { SetValue("Haslo", value); }
    }

    [Column("ADRES")]
    [MaxLength(250)]
    public string Adres
    {
      get { return GetValue<string>("Adres"); }
      set { SetValue("Adres", value); }
    }

    [Column("KODPOCZTOWY")]
    [MaxLength(10)]
    public string Kodpocztowy
    {
      get { return GetValue<string>("Kodpocztowy"); }
      set { SetValue("Kodpocztowy", value); }
    }

    [Column("KIERUNEK")]
    [MaxLength(6)]
    public string Kierunek
    {
      get { return GetValue<string>("Kierunek"); }
      set { SetValue("Kierunek", value); }
    }

    [Column("IDMIASTO")]
    public int Idmiasto
    {
      get { return GetValue<int>("Idmiasto"); }
      set { SetValue("Idmiasto", value); }
    }

    [Column("IDKRAJ")]
    public int Idkraj
    {
      get { return GetValue<int>("Idkraj"); }
      set { SetValue("Idkraj", value); }
    }

    [Column("DATAURODZIN")]
    public DateTime Dataurodzin
    {
      get { return GetValue<DateTime>("Dataurodzin"); }
      set { SetValue("Dataurodzin", value); }
    }

    [Column("TERMINIMIENIN")]
    public DateTime Terminimienin
    {
      get { return GetValue<DateTime>("Terminimienin"); }
      set { SetValue("Terminimienin", value); }
    }

    [Column("EXXID")]
    public int Exxid
    {
      get { return GetValue<int>("Exxid"); }
      set { SetValue("Exxid", value); }
    }

    [Column("PLEC")]
    public int Plec
    {
      get { return GetValue<int>("Plec"); }
      set { SetValue("Plec", value); }
    }

    [Column("ROCZNICA")]
    public DateTime Rocznica
    {
      get { return GetValue<DateTime>("Rocznica"); }
      set { SetValue("Rocznica", value); }
    }

    [Column("ADRESKOR")]
    [MaxLength(250)]
    public string Adreskor
    {
      get { return GetValue<string>("Adreskor"); }
      set { SetValue("Adreskor", value); }
    }

    [Column("KODPOCZTOWYKOR")]
    [MaxLength(10)]
    public string Kodpocztowykor
    {
      get { return GetValue<string>("Kodpocztowykor"); }
      set { SetValue("Kodpocztowykor", value); }
    }

    [Column("IDMIASTOKOR")]
    public int Idmiastokor
    {
      get { return GetValue<int>("Idmiastokor"); }
      set { SetValue("Idmiastokor", value); }
    }

    [Column("IDKRAJKOR")]
    public int Idkrajkor
    {
      get { return GetValue<int>("Idkrajkor"); }
      set { SetValue("Idkrajkor", value); }
    }

    [Column("IDWOJEWODZTWO")]
    public int Idwojewodztwo
    {
      get { return GetValue<int>("Idwojewodztwo"); }
      set { SetValue("Idwojewodztwo", value); }
    }

    [Column("IDWOJEWODZTWOKOR")]
    public int Idwojewodztwokor
    {
      get { return GetValue<int>("Idwojewodztwokor"); }
      set { SetValue("Idwojewodztwokor", value); }
    }

    [Column("ADRESDOM")]
    [MaxLength(10)]
    public string Adresdom
    {
      get { return GetValue<string>("Adresdom"); }
      set { SetValue("Adresdom", value); }
    }

    [Column("ADRESDOMKOR")]
    [MaxLength(10)]
    public string Adresdomkor
    {
      get { return GetValue<string>("Adresdomkor"); }
      set { SetValue("Adresdomkor", value); }
    }

    [Column("ADRESMIESZKANIE")]
    [MaxLength(10)]
    public string Adresmieszkanie
    {
      get { return GetValue<string>("Adresmieszkanie"); }
      set { SetValue("Adresmieszkanie", value); }
    }

    [Column("ADRESMIESZKANIEKOR")]
    [MaxLength(10)]
    public string Adresmieszkaniekor
    {
      get { return GetValue<string>("Adresmieszkaniekor"); }
      set { SetValue("Adresmieszkaniekor", value); }
    }

    [Column("ADRESPOKOJ")]
    [MaxLength(10)]
    public string Adrespokoj
    {
      get { return GetValue<string>("Adrespokoj"); }
      set { SetValue("Adrespokoj", value); }
    }

    [Column("ADRESPOKOJKOR")]
    [MaxLength(10)]
    public string Adrespokojkor
    {
      get { return GetValue<string>("Adrespokojkor"); }
      set { SetValue("Adrespokojkor", value); }
    }

    [Column("PESEL")]
    [MaxLength(15)]
    public string Pesel
    {
      get { return GetValue<string>("Pesel"); }
      set { SetValue("Pesel", value); }
    }

    [Column("WWW")]
    [MaxLength(250)]
    public string Www
    {
      get { return GetValue<string>("Www"); }
      set { SetValue("Www", value); }
    }

    [Column("KOMUNIKATORID")]
    [MaxLength(250)]
    public string Komunikatorid
    {
      get { return GetValue<string>("Komunikatorid"); }
      set { SetValue("Komunikatorid", value); }
    }

    [Column("NIP")]
    [MaxLength(20)]
    public string Nip
    {
      get { return GetValue<string>("Nip"); }
      set { SetValue("Nip", value); }
    }

    [Column("SKYPE")]
    [MaxLength(32)]
    public string Skype
    {
      get { return GetValue<string>("Skype"); }
      set { SetValue("Skype", value); }
    }

    [Column("IDDZIALU")]
    public int Iddzialu
    {
      get { return GetValue<int>("Iddzialu"); }
      set { SetValue("Iddzialu", value); }
    }

    /// <summary>
    /// The only string property with no MaxLength attribute.
    /// </summary>
    [Column("UWAGI")]
    public string Uwagi
    {
      get { return GetValue<string>("Uwagi"); }
      set { SetValue("Uwagi", value); }
    }

    /// <summary>
    /// The constructor gives this property -1, not 0.
    /// </summary>
    [Column("IDADRESUEMAIL")]
    public int Idadresuemail
    {
      get { return GetValue<int>("Idadresuemail"); }
      set { SetValue("Idadresuemail", value); }
    }

    [Column("ZGODANAINFORMACJE")]
    public int Zgodanainformacje
    {
      get { return GetValue<int>("Zgodanainformacje"); }
      set { SetValue("Zgodanainformacje", value); }
    }

    /// <summary>
    /// This and the next two PROSTYTELEFON properties are the only string columns the constructor
    /// fills. They start as String.Empty, while the other string columns have no initial entry.
    /// </summary>
    [Column("PROSTYTELEFON1")]
    [MaxLength(20)]
    public string Prostytelefon1
    {
      get { return GetValue<string>("Prostytelefon1"); }
      set { SetValue("Prostytelefon1", value); }
    }

    [Column("PROSTYTELEFON2")]
    [MaxLength(20)]
    public string Prostytelefon2
    {
      get { return GetValue<string>("Prostytelefon2"); }
      set { SetValue("Prostytelefon2", value); }
    }

    [Column("PROSTYTELEFONKOMORKOWY")]
    [MaxLength(20)]
    public string Prostytelefonkomorkowy
    {
      get { return GetValue<string>("Prostytelefonkomorkowy"); }
      set { SetValue("Prostytelefonkomorkowy", value); }
    }

    /// <summary>
    /// Selected by SelectSQL like every other column, so each loaded row brings its photo bytes
    /// along.
    /// </summary>
    [Column("ZDJECIE")]
    public byte[] Zdjecie
    {
      get { return GetValue<byte[]>("Zdjecie"); }
      set { SetValue("Zdjecie", value); }
    }
  #endregion FIELDS

    /// <summary>
    /// Fixed table identifier exposed to the base class through an override.
    /// </summary>
    public override int TableId => 24;

    public override string SelectSQL(params (string, object)[] p)
    {
      return @$"
SELECT 
ID,
STANOWISKO,
TELEFON1,
TELEFON2,
FAX,
TELEFONKOMORKOWY,
STATUS,
EDIT,
USUNIETY,
DATAWPISU,
IDOPERATORA,	
IDKONTRAHENTA,	
GLOWNY,	
DECYZYJNOSC,	
ARC,	
KONTAKT,	
EMAIL,	
SYNC,	
LOGIN,	
HASLO,	
ADRES,	
KODPOCZTOWY,
KIERUNEK,	
IDMIASTO,	
IDKRAJ,	
DATAURODZIN,	
TERMINIMIENIN,	
EXXID,	
PLEC,
ROCZNICA,	
ADRESKOR,	
KODPOCZTOWYKOR,	
IDMIASTOKOR,	
IDKRAJKOR,	
-- IDODDZIALU,
-- TYPPOWIADOMIENIA,
-- KLUCZ,
-- EXPIR,	
IDWOJEWODZTWO,	
IDWOJEWODZTWOKOR,	
ADRESDOM,
ADRESDOMKOR,	
ADRESMIESZKANIE,
ADRESMIESZKANIEKOR,	
ADRESPOKOJ,	
ADRESPOKOJKOR,
PESEL,
WWW,
KOMUNIKATORID,
NIP,
SKYPE,	
IDDZIALU,
UWAGI,	
IDADRESUEMAIL,
ZGODANAINFORMACJE,	
PROSTYTELEFON1,
PROSTYTELEFON2,
PROSTYTELEFONKOMORKOWY,	
ZDJECIE
FROM KONTAKTY
WHERE 1=1
AND USUNIETY = 0
{(p.HasParam("ID") ? "AND ID = @ID" : "")}
{(p.HasParam("IDKONTRAHENTA") ? "AND IDKONTRAHENTA = @IDKONTRAHENTA" : "")}
ORDER BY ID
";
    }


    /// <summary>
    /// The attribute pairs this entity's Idkontrahenta with a Kontrahent's ID. The property itself
    /// is a plain auto-property that stays null until something assigns it.
    /// </summary>
    [DynamicParam("Idkontrahenta", "ID")]
    public Kontrahent Kontrahent { get; set; }

    /// <summary>
    /// Typed Kontrahent like the property above, but paired through Idoperatora instead of
    /// Idkontrahenta.
    /// </summary>
    [DynamicParam("Idoperatora", "ID")]
    public Kontrahent Operator { get; set; }


    /// <summary>
    /// This property and the next two pair the main address ids (Idmiasto, Idwojewodztwo, Idkraj)
    /// with a Slownik ID. Each one is an independent auto-property.
    /// </summary>
    [DynamicParam("Idmiasto", "ID")]
    public Entities.Slownik Miasto { get; set; }

    [DynamicParam("Idwojewodztwo", "ID")]
    public Entities.Slownik Wojewodztwo { get; set; }

    [DynamicParam("Idkraj", "ID")]
    public Entities.Slownik Kraj { get; set; }

    /// <summary>
    /// This property and the next two are the KOR counterparts. They pair Idmiastokor,
    /// Idwojewodztwokor and Idkrajkor with a Slownik ID, mirroring the three main address links
    /// above.
    /// </summary>
    [DynamicParam("Idmiastokor", "ID")]
    public Entities.Slownik Miastokor { get; set; }

    [DynamicParam("Idwojewodztwokor", "ID")]
    public Entities.Slownik Wojewodztwokor { get; set; }

    [DynamicParam("Idkrajkor", "ID")]
    public Entities.Slownik Krajkor { get; set; }
  }
}
