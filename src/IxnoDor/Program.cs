/*
 * Entry point that runs IxnoDorApp.Execute and ignores the command-line arguments.
 */
using IxnoDor;

class Program
{
    static void Main(string[] args)
    {
        new IxnoDorApp().Execute();
    }
}
