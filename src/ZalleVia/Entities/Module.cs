namespace ZalleVia.Entities
{
    /// <summary>
    /// Identyfikatory tabel (modułów) MilaFen używane w powiązaniach IMPEKSP i zleceniach eksportu
    /// </summary>
    public static class Module
    {
        public const int Fakhead = 4;
        public const int Kontrahent = 25;
        /// <summary>
        /// Towar.TableId returns this value, and it is the IDTABELI filter for the Impeksp links of
        /// a product.
        /// </summary>
        public const int Towar = 42;
        public const int Zamhead = 52;
    }
}
