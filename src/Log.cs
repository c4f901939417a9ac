/*
 * Wraps a BepInEx log source and prefixes each message with the calling file's name and line,
 * which the caller-info attributes fill in at each call site. Init must run before any Info,
 * Warning or Error call; until then the static source is null.
 */
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx.Logging;

namespace GalvoLia;

internal static class Log
{
    private static ManualLogSource _logSource;

    internal static void Init(ManualLogSource logSource)
    {
        _logSource = logSource;
    }

    private static string Format(object data, string file, int line)
    {
        return $"[{Path.GetFileName(file)}:{line}] {data}";
    }

    internal static void Info(object data, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) => _logSource.LogInfo(Format(data, file, line));
    internal static void Warning(object data, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) => _logSource.LogWarning(Format(data, file, line));
    internal static void Error(object data, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) => _logSource.LogError(Format(data, file, line));
}
