/*
 * Groups independent static helpers into nested classes covering custom-scheme record URLs, XML
 * serialization, word-form and address formatting, token and word splitting, parsing key=value
 * lists, log lines, file names and sizes, and command-line and child-process handling. Only a few
 * members call each other: FetchWords builds on FetchStr and FetchStr2, CombinePathFileAlias
 * relies on IO.IncludeTrailingBackslash, and the string RunConsoleApp wraps the byte overload and
 * converts through UTF-8. No state is kept between calls, and the Env methods read the process's
 * command-line arguments again on every call.
 */
using System.Xml.Serialization;

// ReSharper disable once CheckNamespace
namespace ZalleVia;

public static class Utils
{
    public static class MilaFen
    {
        public const string URLPrefix = "milafen://";

        /// <summary>
        /// The record id is added as a second path segment only when it is positive, and par is
        /// added as a query string only when par.IsEmpty() is false; e.g. (5, 12, "a=1") gives
        /// URLPrefix + "5/12?a=1", and (5) gives URLPrefix + "5".
        /// </summary>
        public static string MilaFenURL(int tableId, int recordId = 0, string par = "")
        {
            return recordId > 0 ?
                $"{URLPrefix}{tableId}/{recordId}{(par.IsEmpty() ? "" : "?" + par)}"
              : $"{URLPrefix}{tableId}{(par.IsEmpty() ? "" : "?" + par)}";
        }
    }

    public static class Xml
    {
        public static T? Deserialize<T>(string xml) where T : new()
        {
            // With CheckCharacters off, the reader accepts characters outside the XML character
            // ranges instead of throwing.
            var rs = new System.Xml.XmlReaderSettings { CheckCharacters = false };

            var reader = System.Xml.XmlReader.Create(new StringReader(xml), rs);
            var serializer = new XmlSerializer(typeof(T));
            // XmlSerializer throws InvalidOperationException when the text does not match the
            // shape of T.
            return (T?)serializer.Deserialize(reader);
        }

        public static string Serialize(object o)
        {
          return o.Serialize();
        }
    }

    public static class String
    {
        public static string FormatAdres(string adres, string dom, string mieszkanie)
        {
            // When both dom and mieszkanie are present the result is "adres dom/mieszkanie".
            // Otherwise adres is joined with whichever part is present, and Trim removes the space
            // left by a blank part. E.g. ("Main", "5", "") gives "Main 5", and ("Main", "", "")
            // gives "Main".
            return (!string.IsNullOrWhiteSpace(dom) && !string.IsNullOrWhiteSpace(mieszkanie)) 
              ? $"{adres} {dom}/{mieszkanie}".Trim() 
              : (string.IsNullOrWhiteSpace(dom) 
              ? (adres + " " + mieszkanie).Trim() 
              : (adres + " " + dom).Trim());
        }

        public static string Odmien(int aIle, string aWersja1, string aWersja234 = "", string aWersja5 = "",
          bool aDolacz = true)
        {
            // The prefix is built before Math.Abs, so a negative count keeps its minus sign even
            // though the form is chosen from the absolute value.
            string fResult = aDolacz ? $"{aIle} " : "";
            // The fallbacks chain, so if only aWersja1 is given, every count uses it.
            aWersja234 = string.IsNullOrWhiteSpace(aWersja234) ? aWersja1 : aWersja234;
            aWersja5 = string.IsNullOrWhiteSpace(aWersja5) ? aWersja234 : aWersja5;
            aIle = Math.Abs(aIle);
            // Exactly 1 takes aWersja1. A last digit of 2-4 takes aWersja234 unless the last two
            // digits are 12-14. Everything else takes aWersja5, including 21 and 0. E.g. (-22, a,
            // b, c) gives "-22 b" and (12, a, b, c) gives "12 c".
            if (aIle == 1)
                fResult += aWersja1;
            else if ((aIle % 10 == 2 || aIle % 10 == 3 || aIle % 10 == 4) && (aIle % 100 != 12 && aIle % 100 != 13 && aIle % 100 != 14))
                fResult += aWersja234;
            else
                fResult += aWersja5;
            return fResult;
        }

        /// <summary>
        /// Consumes the leading token of aStr up to the first aSeparator, returns it, and leaves
        /// aStr holding the text after the separator. If the separator is empty or not found, the
        /// whole string is returned and aStr becomes empty. E.g. "a;b;c" with ";" returns "a", "b"
        /// and then "c" on three calls, and leaves "".
        /// </summary>
        public static string FetchStr(ref string aStr, string aSeparator)
        {
            // Null or empty input returns "" and leaves aStr unchanged, so null stays null.
            if (string.IsNullOrEmpty(aStr)) return "";
            var fResult = aStr;
            if (string.IsNullOrEmpty(aSeparator))
            {
                aStr = "";
                return fResult;
            }

            var fPos = aStr.IndexOf(aSeparator);
            if (fPos == -1)
            {
                aStr = "";
                return fResult;
            }

            fResult = aStr.Left(fPos);
            // The separator itself is removed as well, so adjacent separators produce empty
            // tokens: "a;;b" returns "a", then "", then "b".
            aStr = aStr.Remove(0, fPos + aSeparator.Length);
            return fResult;
        }

        /// <summary>
        /// Peeks at the next token without consuming it, because aStr is passed by value and only
        /// the local copy is changed.
        /// </summary>
        public static string FetchStr2(string aStr, string aSeparator)
        {
            return FetchStr(ref aStr, aSeparator);
        }

        /// <summary>
        /// Takes as many whole separator-delimited words from the start of aStr as fit under
        /// aMaxLength, removes them from aStr, and returns them joined by the separator. Repeated
        /// calls can therefore wrap text into bounded chunks.
        /// </summary>
        public static string FetchWords(ref string aStr, int aMaxLength, string aSeparator = " ")
        {
            var fResult = "";
            if (string.IsNullOrEmpty(aStr)) return fResult;
            // The comparison is strict, so a string exactly aMaxLength long goes through the word
            // logic below. That logic still returns it whole when its first word is the entire
            // string.
            if (aStr.Length < aMaxLength)
            {
                fResult = aStr;
                aStr = "";
                return fResult;
            }

            if (string.IsNullOrEmpty(aSeparator))
            {
                // With no separator the text is simply cut at a fixed width.
                fResult = aStr.Left(aMaxLength);
                aStr = aStr.Delete(0, aMaxLength);
                return fResult;
            }

            fResult = FetchStr2(aStr, aSeparator);
            // A first word longer than the limit is split at aMaxLength characters, and the rest
            // of the word stays in aStr for the next call. A first word exactly aMaxLength long is
            // taken whole.
            if (fResult.Length > aMaxLength)
            {
                fResult = aStr.Left(aMaxLength);
                aStr = aStr.Remove(0, aMaxLength);
                return fResult;
            }

            fResult = FetchStr(ref aStr, aSeparator);

            // Each next word is peeked before it is consumed, so a word that would bring the
            // joined length to aMaxLength or beyond stays in aStr. E.g. "ab cd ef" with limit 6
            // returns "ab cd" (5 characters) and leaves "ef", because "ab cd ef" is 8 characters.
            // A remainder of only whitespace also stops the loop.
            while (!string.IsNullOrWhiteSpace(aStr) &&
              (fResult + aSeparator + FetchStr2(aStr, aSeparator)).Length < aMaxLength)
                fResult += aSeparator + FetchStr(ref aStr, aSeparator);
            return fResult;
        }

        /// <summary>
        /// Łączy path, plik i aliaz w pelna sciezke.
        /// </summary>
        public static string CombinePathFileAlias(string path, string file)
        {
            // If either part is blank, the trimmed parts are concatenated with no separator.
            // Otherwise path ends with exactly one platform separator, and the trimmed file is
            // appended. E.g. off Windows, ("/tmp//", " a.txt ") gives "/tmp/a.txt".
            return string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(file)
              ? path.Trim() + file.Trim()
              : IO.IncludeTrailingBackslash(path) + file.Trim();
        }
    }

    public static class StringList
    {
        public static string ValueNL(string? list, string? key, string def = "")
        {
            // Returns def when list or key is empty or when the key is not found.
            if (string.IsNullOrEmpty(list) || string.IsNullOrEmpty(key))
                return def;
            // Prefixing "\n" to both the list and the pattern lets the first line match, while
            // "b=" cannot match inside "xb=". A match at fPos in the prefixed text means the key
            // starts at fPos in list. The key comparison is case-sensitive.
            var fPos = ("\n" + list).IndexOf("\n" + key + "=");
            if (fPos == -1)
                return def;
            // The value runs up to the next '\r', so lines separated only by '\n' return the rest
            // of the list. E.g. "a=1\r\nb=2" with key "b" matches at 5 and takes Substring(7),
            // which is "2".
            var fResult = list.Substring(fPos + key.Length + 1);
            fPos = fResult.IndexOf('\r');
            return fPos == -1 ? fResult : fResult.Substring(0, fPos);
        }

        public static string ValueCM(string? list, string? key, string def = "")
        {
            if (string.IsNullOrEmpty(list) || string.IsNullOrEmpty(key))
                return def;
            // Same scheme as ValueNL with commas. The value ends at the next comma, so this lookup
            // cannot return a value that contains one. E.g. "x=1,y=2" with key "y" matches at 4
            // and yields "2".
            var fPos = ("," + list).IndexOf("," + key + "=");
            if (fPos == -1)
                return def;
            var fResult = list.Substring(fPos + key.Length + 1);
            fPos = fResult.IndexOf(",");
            return fPos == -1 ? fResult : fResult.Substring(0, fPos);
        }

        public static string InList(string commaText)
        {
            if (string.IsNullOrWhiteSpace(commaText)) return "";
            // Each item is trimmed and wrapped in single quotes, then the items are rejoined with
            // commas. E.g. " a, b" gives "'a','b'", and "a,,b" gives "'a','','b'".
            return string.Join(",", Array.ConvertAll(commaText.Split(','), x => "'" + x.Trim() + "'"));
        }

        public static Dictionary<string, string> ToDictionaryNL(string? list)
        {
            var fResult = new Dictionary<string, string>();
            if (string.IsNullOrWhiteSpace(list)) return fResult;
            // Only "\r\n" splits lines, so a bare '\n' stays inside an entry.
            foreach (var fLine in list.Split("\r\n"))
            {
                if (string.IsNullOrWhiteSpace(fLine))
                    continue;
                var fPos = fLine.IndexOf("=");
                // Each entry splits at its first '=', and a later duplicate key overwrites an
                // earlier one. A line with no '=' or a leading '=' is stored whole as a key with
                // an empty value.
                if (fPos > 0)
                    fResult[fLine.Substring(0, fPos)] = fLine.Substring(fPos + 1);
                else
                    fResult[fLine] = "";
            }

            return fResult;
        }

        public static Dictionary<string, string> ToDictionaryCM(string? list)
        {
            var fResult = new Dictionary<string, string>();
            if (string.IsNullOrWhiteSpace(list)) return fResult;
            string[] fFields;
            // TextFieldParser handles quoting, so a pair written as "a=1,2" in double quotes keeps
            // its comma and yields key a with value 1,2. Only one record is read from the text.
            using (var fParser = new Microsoft.VisualBasic.FileIO.TextFieldParser(new StringReader(list)))
            {
                fParser.Delimiters = new string[] { "," };
                fParser.HasFieldsEnclosedInQuotes = true;
                fFields = fParser.ReadFields();
            }

            foreach (var fPart in fFields)
            {
                if (string.IsNullOrWhiteSpace(fPart))
                    continue;
                var fPos = fPart.IndexOf("=");
                if (fPos > 0)
                    fResult[fPart.Substring(0, fPos)] = fPart.Substring(fPos + 1);
                else
                    fResult[fPart] = "";
            }

            return fResult;
        }
    }

    public static class Log
    {
        public static string FormatLogMessage(object sender, string message,
          int logLevel,
          int line,
          string? path,
          string? name)
        {
            // Produces "[threadId] H:mm:ss.fff message (member() in file:line)" followed by CRLF.
            // The time is local, and the path is reduced to its file name.
            var prefix = "[" + Thread.CurrentThread.ManagedThreadId + "] " +
              DateTime.Now.ToString("H:mm:ss.fff") + " ";
            return prefix + message +
              $" ({name}() in {Path.GetFileName(path)}:{line})\r\n";
        }

    }

    public static class IO
    {
        public static string IncludeTrailingBackslash(string path)
        {
            // Collapses any run of trailing platform separators into exactly one: a backslash on
            // Windows and a slash elsewhere. A null path yields just the separator, because null
            // concatenates as empty.
            return OperatingSystem.IsWindows() ? path?.TrimEnd('\\') + "\\" : path?.TrimEnd('/') + "/";
        }


        /// <summary>
        /// Replaces the characters in the list below, plus tab, with rep on every platform. Null or
        /// empty input comes back unchanged. E.g. "a:b?.txt" becomes "a_b_.txt".
        /// </summary>
        public static string ReplaceInvalidCharsInFilename(string filename, char rep = '_')
        {
            if (string.IsNullOrEmpty(filename))
                return filename;
            var fInvalidChars = new char[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|', '\t' };
            var fResult = filename;
            foreach (var fChar in fInvalidChars)
                fResult = fResult.Replace(fChar.ToString(), rep.ToString());
            return fResult;
        }

        /// <summary>
        /// Formatuje wielkość pliku do postaci ludzkiej.
        /// </summary>
        public static string FormatFileSize(long bytes)
        {
            // The value is divided by 1024 until it drops below 1024 or the unit reaches TB, then
            // printed with at most two decimals in the current culture. E.g. 1536 gives "1.5 KB"
            // and 1048576 gives "1 MB". Negative sizes stay in B.
            string[] fSuffix = { "B", "KB", "MB", "GB", "TB" };
            double fLen = bytes;
            int fOrder = 0;
            while (fLen >= 1024 && fOrder < fSuffix.Length - 1)
            {
                fOrder++;
                fLen /= 1024;
            }

            return $"{fLen:0.##} {fSuffix[fOrder]}";
        }
    }

    public static class Env
    {
        public static string Przelaczniki()
        {
            var fResult = "";
            var fPar = Environment.GetCommandLineArgs();
            // Element 0 of GetCommandLineArgs is the program path, so joining starts at index 1
            // and uses single spaces.
            if (fPar.Length != 0)
                for (var i = 1; i < fPar.Length; i++)
                    fResult += fPar[i] + " ";
            return fResult.Trim();
        }

        public static bool JestPrzelacznik(string name)
        {
            var fPar = Environment.GetCommandLineArgs();
            // Matches "-name" or "-name=value" case-insensitively, skipping the program path at
            // index 0.
            if (fPar.Length != 0)
                for (var i = 1; i < fPar.Length; i++)
                    if (fPar[i].ToLower().Equals("-" + name.ToLower()) ||
                       fPar[i].ToLower().StartsWith("-" + name.ToLower() + "="))
                        return true;
            return false;
        }

        public static string WartoscPrzelacznika(string name, string def = "")
        {
            var fPar = Environment.GetCommandLineArgs();
            if (fPar.Length != 0)
                for (var i = 1; i < fPar.Length; i++)
                    if (fPar[i].ToLower().StartsWith("-" + name.ToLower() + "="))
                    {
                        // Takes the text after the first '=' of the first matching "-name="
                        // argument, removes one pair of enclosing double quotes, and trims. A bare
                        // "-name" without '=' returns def.
                        var fResult = fPar[i].Substring(fPar[i].IndexOf("=") + 1);
                        if (fResult.StartsWith("\"") && fResult.EndsWith("\"")) fResult = fResult.Substring(1, fResult.Length - 2);
                        return fResult.Trim();
                    }

            return def;
        }

        public static string BuildArgs(params (string Key, string Value)[] args)
        {
            if (args.Length == 0)
                return string.Empty;
            var sb = new System.Text.StringBuilder();
            foreach (var (Key, Value) in args)
            {
                // Writes the "-Key=Value" form that the methods above read, quoting values that
                // contain a space. E.g. ("a","1"),("b","x y") gives -a=1 -b="x y".
                if (Value.Contains(" "))
                {
                    sb.Append($"-{Key}=\"{Value}\" ");
                }
                else
                {
                    sb.Append($"-{Key}={Value} ");
                }
            }

            return sb.ToString().Trim();
        }


        /// <summary>
        /// Uruchamia zewnętrzny proces (aplikację konsolową) i oczekuje na jej zakończenie.
        /// Obsługuje redirection standardowych strumieni wejścia/wyjścia.
        /// </summary>
        /// <param name="cmd">Nazwa pliku wykonywalnego (z rozszerzeniem lub bez).</param>
        /// <param name="input">Dane wysyłane na standardowe wejście procesu (opcjonalnie).</param>
        /// <param name="output">Zawartość wygenerowana na standardowym wyjściu.</param>
        /// <param name="error">Zawartość wygenerowana na strumieniu błędów.</param>
        /// <param name="timeout">Limit czasu w ms. Jeśli <= 0, oczekuje w nieskończoność.</param>
        /// <returns>True, jeśli proces zakończył się kodem 0 (sukces), w przeciwnym razie false.</returns>
        public static bool RunConsoleApp(string cmd, string input, out string output, out string error, int timeout = -1)
        {
            // Null or empty input sends no data, so the byte overload closes stdin straight away.
            var fInput = string.IsNullOrEmpty(input) ? null : System.Text.Encoding.UTF8.GetBytes(input);

            var fOk = RunConsoleApp(cmd, fInput, out var oOut, out var oErr, timeout);

            // Both streams are decoded as UTF-8, as are the messages the byte overload generates
            // itself.
            output = System.Text.Encoding.UTF8.GetString(oOut);
            error = System.Text.Encoding.UTF8.GetString(oErr);

            //Jeżeli się nie udało ale jest komunikat błędu to go zwrócimy jako zawartość output
            if (!fOk && string.IsNullOrEmpty(output) && !string.IsNullOrEmpty(error))
                output = error;

            return fOk;
        }

        /// <summary>
        /// Uruchamia zewnętrzny proces (aplikację konsolową) i zwraca jego standardowe wyjście jako tablicę bajtów.
        /// Obsługuje redirection standardowych strumieni wejścia/wyjścia.
        /// </summary>
        /// <param name="input">Dane wysyłane na standardowe wejście procesu (opcjonalnie).</param>
        /// <param name="output">Zawartość wygenerowana na standardowym wyjściu.</param>
        /// <param name="error">Zawartość wygenerowana na strumieniu błędów.</param>
        public static bool RunConsoleApp(string cmd, byte[]? input, out byte[] output, out byte[] error, int timeout = -1)
        {
            // Zero is turned into -1, which WaitForExit and Task.WaitAll treat as waiting without
            // limit.
            if (timeout == 0)
                timeout = -1;

            // Inicjalizacja zmiennych wyjściowych
            output = [];
            error = [];

            // Konfiguracja procesu
            var fStartInfo = new System.Diagnostics.ProcessStartInfo
            {
              FileName = OperatingSystem.IsWindows() ? "cmd.exe" : "/bin/sh",
              Arguments = OperatingSystem.IsWindows() ? "/c \"" + cmd + "\"" : "",
              UseShellExecute = false,
              CreateNoWindow = true,
              RedirectStandardInput = true,
              RedirectStandardOutput = true,
              RedirectStandardError = true,
              WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            };
            // cmd is handed to a shell, so it may contain pipes and redirection: cmd.exe /c on
            // Windows, /bin/sh -c elsewhere. Arguments stays empty off Windows because
            // ProcessStartInfo refuses both Arguments and ArgumentList being set. Relative paths
            // resolve from the application base directory.
            if (!OperatingSystem.IsWindows())
                { fStartInfo.ArgumentList.Add("-c"); fStartInfo.ArgumentList.Add(cmd); }

            try
            {
                using var fProcess = new System.Diagnostics.Process();
                fProcess.StartInfo = fStartInfo;
                
                if (!fProcess.Start())
                {
                    error = "Nie udało się uruchomić procesu systemowego."u8.ToArray();
                    return false;
                }

                // Odczyt wyników asynchronicznie, aby uniknąć Deadlocka przy wypełnionym buforze (4KB context)
                // Używamy MemoryStream bezpośrednio w zadaniach
                using var msOut = new MemoryStream();
                using var msErr = new MemoryStream();

                // Czytamy równolegle stdout i stderr, żeby nie zablokować buforu 
                // jednym strumieniu, gdy czekamy na drugi.
                var fReadOutTask = System.Threading.Tasks.Task.Run(() => fProcess.StandardOutput.BaseStream.CopyTo(msOut));
                var fReadErrTask = System.Threading.Tasks.Task.Run(() => fProcess.StandardError.BaseStream.CopyTo(msErr));

                // Obsługa Standard Input
                if (input is not null && input.Length > 0)
                    try
                    {
                        // Input is written on this thread while the reader tasks drain both pipes,
                        // so a child echoing large input cannot stall on a full output buffer.
                        fProcess.StandardInput.BaseStream.Write(input, 0, input.Length);
                        fProcess.StandardInput.BaseStream.Flush();

                        // Zawsze zamykamy input, aby proces wiedział, że nie będzie już więcej danych.
                        // C# Close() na streamie zamyka go od razu.
                        fProcess.StandardInput.BaseStream.Close();
                    }
                    catch (Exception ex)
                    {
                        // The write-error text is kept, and on normal completion it is placed
                        // ahead of the child's stderr bytes.
                        error = System.Text.Encoding.UTF8.GetBytes("Błąd zapisu do STDIN: " + ex.Message + "\n");
                        try { fProcess.StandardInput.Close(); } catch { /* strumień już zamknięty */ }
                        // Kontynuujemy, bo proces może już działać lub wyrzucić błąd w STDERR
                    }
                else
                    // Jeśli nie ma inputu, warto od razu poinformować proces (opcjonalnie)
                    fProcess.StandardInput.Close();

                // Oczekiwanie na zakończenie procesu
                bool exited = fProcess.WaitForExit(timeout);

                // On timeout the shell and its descendants are killed, and the readers get up to
                // 2000 ms to finish. Any partial output is dropped: output stays empty and error
                // holds only the timeout message.
                if (!exited)
                {
                    // Timeout - zabijamy proces
                    try 
                    {
                        fProcess.Kill(true); // razem z procesami potomnymi powłoki
                    } 
                    catch 
                    { /* Ignorujemy błędy przy zabijaniu */ 
                    }
                    System.Threading.Tasks.Task.WaitAll([fReadOutTask, fReadErrTask], 2000);
                    error = System.Text.Encoding.UTF8.GetBytes($"Przekroczono limit czasu ({timeout} ms).");
                    return false;
                }

                // Upewniamy się, że czytanie dobiegło końca
                if (!System.Threading.Tasks.Task.WaitAll([fReadOutTask, fReadErrTask], timeout))
                {
                    // Reached when the process exited but its pipes stayed open beyond the
                    // timeout, e.g. a background child still holding stdout. This second wait can
                    // bring the total close to twice timeout.
                    error = System.Text.Encoding.UTF8.GetBytes($"Przekroczono limit czasu ({timeout} ms).");
                    return false;
                }

                // Both copy tasks have finished here, so the buffers are no longer being written.
                output = msOut.ToArray();
                error = [.. error, .. msErr.ToArray()];

                // Success means exit code 0. Non-zero codes still return the captured output and
                // error.
                return fProcess.ExitCode == 0;
            }
            catch (Exception ex)
            {
                // Exceptions from starting the process or reading its results land here, and the
                // message replaces any partial error text.
                error = System.Text.Encoding.UTF8.GetBytes($"Wyjątek krytyczny: {ex.Message}");
                return false;
            }
        }
    }
}
