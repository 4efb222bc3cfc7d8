/*
 * Redirects loading of the native SqlClient SNI library to an x64 copy in the application base
 * directory. If that copy is missing, the process exits with code 1. Register must run before
 * SqlClient first calls SNI, and returning IntPtr.Zero for other names leaves them to the
 * runtime's default lookup.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Data.SqlClient;

namespace ZalleVia;

public static class MicrosoftDataSqlClientSNIx64Resolver
{
    public static void Register()
    {
        NativeLibrary.SetDllImportResolver(typeof(SqlConnection).Assembly, ResolveSniLibrary);
    }

    private static IntPtr ResolveSniLibrary(string name, Assembly assembly, DllImportSearchPath? path)
    {
        if (name != "Microsoft.Data.SqlClient.SNI.dll")
            return IntPtr.Zero;

        string baseDir = AppContext.BaseDirectory;
        string fullPath = Path.Combine(baseDir, "Microsoft.Data.SqlClient.SNI.x64.dll");

        if (!File.Exists(fullPath))
        {
            Console.Error.WriteLine("Brak pliku Microsoft.Data.SqlClient.SNI.x64.dll w " + baseDir);
            Environment.Exit(1);
            return IntPtr.Zero;
        }

        return NativeLibrary.Load(fullPath);
    }
}
