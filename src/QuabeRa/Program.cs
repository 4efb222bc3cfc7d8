/// <summary>
/// Starts the program by creating a QuabeRaApp and calling its Execute method.
/// </summary>
internal class Program
{
    private static void Main(string[] args)
    {
        new QuabeRa.QuabeRaApp().Execute();
    }
}
