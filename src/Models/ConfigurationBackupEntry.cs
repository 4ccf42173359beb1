/*
 * Pairs a backup file name with its creation instant, which it renders as date and time text in
 * the machine's local time.
 */
using System;

namespace Cortex.Models;

public sealed class ConfigurationBackupEntry(
    string fileName,
    DateTimeOffset createdUtc)
{
    public string FileName { get; } = fileName;

    public DateTimeOffset CreatedUtc { get; } = createdUtc;

    public string DateText => CreatedUtc.LocalDateTime.ToString(
        "yyyy-MM-dd",
        System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// In a .NET custom format the ':' is the current culture's time separator, so it is not always
    /// a literal colon.
    /// </summary>
    public string TimeText => CreatedUtc.LocalDateTime.ToString(
        "HH:mm:ss",
        System.Globalization.CultureInfo.CurrentCulture);
}
