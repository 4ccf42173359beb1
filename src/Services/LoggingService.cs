using System;
using System.Globalization;

namespace Cortex.Services;

/// <summary>
/// The application log: one timestamped line per entry on standard error.
/// </summary>
public static class LoggingService
{
    public static void AddLog(string message, string? details = null, Exception? exception = null)
    {
        string line = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message;
        if (!string.IsNullOrWhiteSpace(details)) line += " | " + details;
        if (exception != null) line += " | " + exception.GetType().Name + ": " + exception.Message;
        Console.Error.WriteLine(line);
    }
}
