/*
 * Writes log messages to the console, filtered by a minimum level. Each call also updates the
 * process exit code, whether or not its message is printed. The Error, Warning, Info and Debug
 * helpers all route through Log with their fixed level, and LogException logs the message as an
 * error plus the full exception text at debug level.
 */
using System.Runtime.CompilerServices;
using ZalleVia.Interfaces;

namespace ZalleVia;

/// <summary>
/// Logowanie na konsolę (0 - Debug, 1 - Info, 2 - Warning, 3 - Error); błąd ustawia ExitCode = 1, ostrzeżenie ExitCode = 3
/// </summary>
public class ConsoleLogger : ILogger
{
    public int LogLevel { get; set; } = 1;

    public void SetLogLevel(int logLevel) => LogLevel = logLevel;

    public void Log(object sender, string message, int logLevel = 1,
        [CallerLineNumber] int line = -1, [CallerFilePath] string? path = null, [CallerMemberName] string? name = null)
    {
        // The exit code changes before filtering, so an error always sets 1 and a warning sets 3
        // only while the code is still 0. Warning then error ends at 1, and error then warning
        // stays 1.
        if (logLevel == 3)
            Environment.ExitCode = 1;
        else if (logLevel == 2 && Environment.ExitCode == 0)
            Environment.ExitCode = 3;
        // Messages below the current level are dropped, so the default of 1 hides Debug output.
        if (logLevel < LogLevel)
            return;
        var prefix = logLevel switch { 3 => "BŁĄD: ", 2 => "UWAGA: ", _ => "" };
        // Only at level 0 is the message passed through Utils.Log.FormatLogMessage with the
        // caller's line, path and member name, and its CRLF pairs are converted to the platform
        // newline.
        if (LogLevel == 0)
            Console.Write(Utils.Log.FormatLogMessage(sender, prefix + message, logLevel, line, path, name).Replace("\r\n", Environment.NewLine));
        else
            Console.WriteLine(prefix + message);
    }

    public void Error(string message = "", [CallerLineNumber] int line = -1, [CallerFilePath] string? path = null, [CallerMemberName] string? name = null) =>
        Log(this, message, 3, line, path, name);

    public void Warning(string message = "", [CallerLineNumber] int line = -1, [CallerFilePath] string? path = null, [CallerMemberName] string? name = null) =>
        Log(this, message, 2, line, path, name);

    public void Info(string message = "", [CallerLineNumber] int line = -1, [CallerFilePath] string? path = null, [CallerMemberName] string? name = null) =>
        Log(this, message, 1, line, path, name);

    public void Debug(string message = "", [CallerLineNumber] int line = -1, [CallerFilePath] string? path = null, [CallerMemberName] string? name = null) =>
        Log(this, message, 0, line, path, name);

    public void InfoOrError(string message = "", bool error = false, [CallerLineNumber] int line = -1, [CallerFilePath] string? path = null, [CallerMemberName] string? name = null) =>
        Log(this, message, error ? 3 : 1, line, path, name);

    /// <summary>
    /// The error line carries only the message, while the stack trace appears only when the level
    /// is 0, because it is logged through Debug.
    /// </summary>
    public void LogException(Exception e, string prefix = "")
    {
        Error(prefix + e.Message);
        Debug(e.ToString());
    }
}
