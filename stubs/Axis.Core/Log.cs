// Stand-in for the maker's Axis.Core library (not served): only the logging members this project
// calls. Each call writes one timestamped level line to standard error.
using System;
using System.Globalization;

namespace Axis.Core.Logging;

public static class Log
{
    public static void Trace(string message) => Write("TRACE", message);

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message) =>
        Console.Error.WriteLine($"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} {level} {message}");
}
