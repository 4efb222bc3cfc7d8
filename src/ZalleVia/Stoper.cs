/// <summary>
/// Times code with one shared stopwatch, so all callers read and reset the same timing: Start
/// restarts it, and ElapsedMs or Stop read it.
/// </summary>
public static class Stoper
{
    private static readonly System.Diagnostics.Stopwatch _sw = new System.Diagnostics.Stopwatch();

    public static void Start() => _sw.Restart();

    public static long ElapsedMs(bool stop = false)
    {
        // The value is read before any stop, so stopping does not change the result.
        long ms = _sw.ElapsedMilliseconds;
        if (stop) _sw.Stop();
        return ms;
    }
    public static string Stop()
    {
        _sw.Stop();
        return Format(_sw.Elapsed);
    }

    public static string Format(TimeSpan aCzas)
    {
        // For example, 1500 ms gives "[1.5 s]" with the current culture's decimal separator, and
        // 125 s gives "[2 min 5 s]".
        if (aCzas.TotalMilliseconds < 1000)
            return $"[{(long)aCzas.TotalMilliseconds} ms]";
        if (aCzas.TotalSeconds < 60)
            return $"[{aCzas.TotalSeconds:0.0} s]";

        return $"[{(long)aCzas.TotalMinutes} min {aCzas.Seconds} s]";
    }
}
