/*
 * Declares a leveled logging contract where each message method records its call site through
 * compiler-filled optional parameters.
 */
using System.Runtime.CompilerServices;

namespace ZalleVia.Interfaces;

public interface ILogger
{
  int LogLevel { get; set; }

  /// <summary>
  /// Callers should leave out line, path and name so the compiler supplies the calling line, source
  /// file and member; passing them explicitly overrides those values, and the -1 and null defaults
  /// appear only then.
  /// </summary>
  void Log(object sender, string message, int logLevel = 1,
    [CallerLineNumber] int line = -1,
    [CallerFilePath] string? path = null,
    [CallerMemberName] string? name = null);

  void SetLogLevel(int logLevel);

  void Error(string message = "",
    [CallerLineNumber] int line = -1,
    [CallerFilePath] string? path = null,
    [CallerMemberName] string? name = null);

  void Warning(string message = "",
    [CallerLineNumber] int line = -1,
    [CallerFilePath] string? path = null,
    [CallerMemberName] string? name = null);

  void Info(string message = "",
    [CallerLineNumber] int line = -1,
    [CallerFilePath] string? path = null,
    [CallerMemberName] string? name = null);

  void Debug(string message = "",
    [CallerLineNumber] int line = -1,
    [CallerFilePath] string? path = null,
    [CallerMemberName] string? name = null);

  void InfoOrError(string message = "", bool error = false,
    [CallerLineNumber] int line = -1,
    [CallerFilePath] string? path = null,
    [CallerMemberName] string? name = null);

  void LogException(Exception e, string prefix = "");
}
