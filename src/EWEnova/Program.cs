/// <summary>
/// Entry point that creates an EWEnovaApp and calls Execute, ignoring the command-line arguments.
/// </summary>
class Program()
{
    static void Main(string[] args)
    {
        new EWEnova.EWEnovaApp().Execute();
    }
}
