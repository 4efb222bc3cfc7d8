/*
 * Program entry point: creates EWXLApp and runs its Execute method.
 */
using JalmeTia;

namespace EWXL
{
    class Program
    {
        private static void Main(string[] args)
        {
            var app = new EWXLApp();
            app.Execute();
        }
    }
}
