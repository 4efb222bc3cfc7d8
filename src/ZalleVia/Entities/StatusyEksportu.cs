namespace ZalleVia.Entities
{
    /// <summary>
    /// Stałe eksportu: statusy pozycji zlecenia (EKSPDETAIL.STATUS) i wczytywanych obiektów (GetDbEntity varnt)
    /// </summary>
    public static class StatusyEksportu
    {
        /// <summary>
        /// These codes must equal the numbers stored in EKSPDETAIL.STATUS. They are not
        /// consecutive.
        /// </summary>
        public static class Ekspdetailstatus
        {
            public const int Wyeksportowano = 2;
            public const int Odrzucono = 3;
            public const int Anulowano = 10;
        }

        public static class StatusObiektu
        {
            public const int Normalny = 1;
            public const int Zrealizowany = 2;
            public const int Archiwalny = 4;
        }
    }
}
