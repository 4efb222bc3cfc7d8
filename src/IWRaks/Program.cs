/*
 * Entry point: runs Execute on a new IWRaksApp, ignoring arguments.
 */
using IWRaks;

internal class Program
{
    static void Main(string[] args)
    {
        new IWRaksApp().Execute();
    }
}
