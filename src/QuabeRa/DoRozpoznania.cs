/*
 * Two positional records that hold an Id, Numerksef, a name and IdTypu; only the first one also
 * carries a Nip.
 */
namespace QuabeRa
{
    public record KsefDoRozpoznania(int Id, string Nip, string Numerksef, string Nazwa, int IdTypu);
    public record ParagonDoRozpoznania(int Id, string Numerksef, string Nazwa, int IdTypu);
}
