/*
 * Plain holder pairing an integer Id with a string Kod.
 */
namespace ZalleVia
{
    public class Result
    {
        public int Id { get; set; }
        public string Kod { get; set; }
    }

}
