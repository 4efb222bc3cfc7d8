/*
 * Console entry point that creates an IWSubiektNexoApp and calls Execute, without passing on the
 * command-line arguments.
 */
using JalmeTia;
using IWSubiektNexo;

internal class Program
{
    static void Main(string[] args)
    {
        new IWSubiektNexoApp().Execute();
    }
}
