namespace QuabeRa
{
    public record KsefRec1(int Id, string Nip, string Numerksef, string Nazwa, int IdTypu);
    public record KsefRec2(int Id, string Numerksef, string Nazwa, int IdTypu);
}
