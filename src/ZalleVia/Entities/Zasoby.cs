/*
 * Maps one row of the ZASOBY table onto an entity whose column values are kept in the base class's
 * _data store and read or written by property name through GetValue and SetValue. The constructor
 * writes raw column defaults first, then applies property-level values and a validation rule in
 * Init, and calls ResetModifiedColumns last, after every starting value is in place. SelectSQL
 * builds the query text for loading rows, and three Operator properties are linked to id columns
 * through DynamicParam attributes.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;


namespace ZalleVia.Entities
{
    [Table("ZASOBY")]
    public class Zasoby : DbEntity
    {

        public Zasoby()
        {
            // Raw defaults must come before Init, so that Init's property-level values are the
            // later writes.
            InitAutoDefaultValues();
            Init();
            ResetModifiedColumns();
        }

        private void Init()
        {
			
			// DateTime.Now is local time, captured when the object is constructed rather than when
			// it is saved.
			Datautworzenia = DateTime.Now;
			Idoddzialu = 1;
            // The rule is registered on each new instance, so every constructed Zasoby checks that
            // Nazwa is not empty.
            AddValidationRule(nameof(Nazwa), Rules.NotEmpty);
        }
        
		private void InitAutoDefaultValues()
		{
			
        	// Defaults are written by column key straight into _data, bypassing the property
        	// setters: ILOSC starts at 1, IDPOWIAZANY and IDTYPU at -1, and the rest at 0.
        	_data["ILOSC"] = 1;
        	_data["OSOBA"] = 0;
        	_data["IDODDZIALU"] = 0;
        	_data["USUNIETY"] = 0;
        	_data["ARC"] = 0;
        	_data["IDPOWIAZANY"] = -1;
        	_data["IDOPERATORA"] = 0;
        	_data["IDMODYFIKUJACEGO"] = 0;
        	_data["IDTYPU"] = -1;
        }
		public override string GeneratorName
        {
            get { return "ZASOBY_ID"; }
        }

        #region Properties

        [Column("NAZWA")]
        [MaxLength(100)]
        public string Nazwa { get => GetValue<string>(nameof(Nazwa)); set => SetValue(nameof(Nazwa), value); }
        [Column("ILOSC")]
        [Required]
        public int Ilosc { get => GetValue<int>(nameof(Ilosc)); set => SetValue(nameof(Ilosc), value); }
        [Column("OSOBA")]
        [Required]
        public short Osoba { get => GetValue<short>(nameof(Osoba)); set => SetValue(nameof(Osoba), value); }
        [Column("IDODDZIALU")]
        [Required]
        public int Idoddzialu { get => GetValue<int>(nameof(Idoddzialu)); set => SetValue(nameof(Idoddzialu), value); }
        [Column("UWAGI")]
        public string Uwagi { get => GetValue<string>(nameof(Uwagi)); set => SetValue(nameof(Uwagi), value); }
        [Column("USUNIETY")]
        [Required]
        public short Usuniety { get => GetValue<short>(nameof(Usuniety)); set => SetValue(nameof(Usuniety), value); }
        [Column("ARC")]
        [Required]
        public short Arc { get => GetValue<short>(nameof(Arc)); set => SetValue(nameof(Arc), value); }
        [Column("IDPOWIAZANY")]
        [Required]
        public int Idpowiazany { get => GetValue<int>(nameof(Idpowiazany)); set => SetValue(nameof(Idpowiazany), value); }
        [Column("DATAUTWORZENIA")]
        public DateTime Datautworzenia { get => GetValue<DateTime>(nameof(Datautworzenia)); set => SetValue(nameof(Datautworzenia), value); }
        [Column("DATAMODYFIKACJI")]
        public DateTime Datamodyfikacji { get => GetValue<DateTime>(nameof(Datamodyfikacji)); set => SetValue(nameof(Datamodyfikacji), value); }
        [Column("IDOPERATORA")]
        [Required]
        public int Idoperatora { get => GetValue<int>(nameof(Idoperatora)); set => SetValue(nameof(Idoperatora), value); }
        [Column("IDMODYFIKUJACEGO")]
        [Required]
        public int Idmodyfikujacego { get => GetValue<int>(nameof(Idmodyfikujacego)); set => SetValue(nameof(Idmodyfikujacego), value); }
        [Column("FOTO")]
        public byte[] Foto { get => GetValue<byte[]>(nameof(Foto)); set => SetValue(nameof(Foto), value); }
        [Column("IDTYPU")]
        public int Idtypu { get => GetValue<int>(nameof(Idtypu)); set => SetValue(nameof(Idtypu), value); }

        
        
        #endregion
		
		#region DB

        public override int TableId => 57;

        public override string SelectSQL(params (string, object)[] p) => $@"
SELECT
ID, 
NAZWA, 
ILOSC, 
OSOBA, 
IDODDZIALU, 
UWAGI, 
USUNIETY,
ARC, 
IDPOWIAZANY, 
DATAUTWORZENIA, 
DATAMODYFIKACJI, 
IDOPERATORA,
IDMODYFIKUJACEGO, 
FOTO, 
IDTYPU
FROM ZASOBY
WHERE 0 = 0
{(p.HasParam("ID") ? "AND ID = @ID" : "AND USUNIETY = 0")}
";
        #endregion



		#region SubForms

		/// <summary>
		/// Each attribute names the id property and the "ID" parameter it supplies. All three
		/// properties are of type Operator.
		/// </summary>
		[DynamicParam(nameof(Idpowiazany), "ID")]
		public Operator Powiazany { get; set; }
		[DynamicParam(nameof(Idoperatora), "ID")]
		public Operator Operator { get; set; }
		[DynamicParam(nameof(Idmodyfikujacego), "ID")]
		public Operator Modyfikujacy { get; set; }



		#endregion
    }
}
