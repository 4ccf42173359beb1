/*
 * Keeps controller configuration text as timestamped .pdm files in one directory, by default under
 * the user's local application data. TryCreateBackup writes each backup to a temporary file, moves
 * it into place and then prunes old ones. GetBackups parses file names back into entries ordered
 * newest first, and its list drives both the pruning and a caller's choice of backup for
 * ReadBackup. I/O and access failures are logged and turned into empty lists or a false result,
 * except in ReadBackup, where read errors reach the caller.
 */
using System.Globalization;
using Cortex.Models;

namespace Cortex.Services;

public sealed class ConfigurationBackupStore
{
    public const int RetainedBackupCount = 10;
    private const string BackupFilePrefix = "controller-config-";
    /// <summary>
    /// The format is fixed width: 8 date digits, a literal T, 6 time digits, 7 fractional-second
    /// digits and a literal Z make 23 characters with no hyphen, so the first hyphen after the
    /// prefix marks where the GUID starts.
    /// </summary>
    private const string BackupTimestampFormat = "yyyyMMdd'T'HHmmssfffffff'Z'";

    private readonly string _directoryPath;

    /// <summary>
    /// A null path selects LocalApplicationData/Cortex/configuration-backups. The Create option
    /// makes sure the base folder exists, while the backup directory itself is only created when a
    /// backup is written.
    /// </summary>
    public ConfigurationBackupStore(string? directoryPath = null)
    {
        _directoryPath = directoryPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "Cortex",
            "configuration-backups");
    }

    public IReadOnlyList<ConfigurationBackupEntry> GetBackups()
    {
        try
        {
            if (!Directory.Exists(_directoryPath))
            {
                return Array.Empty<ConfigurationBackupEntry>();
            }

            // Files whose names do not parse as backups are skipped. Entries with the same
            // creation time are ordered by descending ordinal file name, so the order stays
            // stable.
            return Directory.EnumerateFiles(_directoryPath, BackupFilePrefix + "*.pdm")
                .Select(TryCreateEntry)
                .Where(entry => entry != null)
                .Cast<ConfigurationBackupEntry>()
                .OrderByDescending(entry => entry.CreatedUtc)
                .ThenByDescending(entry => entry.FileName, StringComparer.Ordinal)
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LoggingService.AddLog("Failed to list configuration backups.", _directoryPath, ex);
            // Because this returns an empty list on failure, a failed listing makes
            // PruneOldBackups delete nothing.
            return Array.Empty<ConfigurationBackupEntry>();
        }
    }

    public bool TryCreateBackup(string content, out string? error)
    {
        error = null;
        // Empty or whitespace-only content is rejected before the directory is touched.
        if (string.IsNullOrWhiteSpace(content))
        {
            error = "The configuration backup is empty.";
            return false;
        }

        string? temporaryPath = null;
        try
        {
            Directory.CreateDirectory(_directoryPath);

            // The UTC RFC 3339-like prefix makes lexical ordering the creation order.
            // The GUID ensures backups taken inside the same timer tick cannot collide.
            string timestamp = DateTimeOffset.UtcNow.ToString(BackupTimestampFormat, CultureInfo.InvariantCulture);
            string fileName = $"{BackupFilePrefix}{timestamp}-{Guid.NewGuid():N}.pdm";
            string destinationPath = Path.Combine(_directoryPath, fileName);
            // Writing under a temporary .tmp name and moving the file afterwards keeps a partly
            // written file from ever matching the *.pdm listing pattern.
            temporaryPath = destinationPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporaryPath, content);
            File.Move(temporaryPath, destinationPath);
            // Clearing the path marks success, so the finally block does not delete the file that
            // was just moved into place; if the write or the move fails, the path is still set and
            // the leftover temporary file is removed.
            temporaryPath = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = ex.Message;
            LoggingService.AddLog("Failed to create a configuration backup.", _directoryPath, ex);
            return false;
        }
        finally
        {
            if (temporaryPath != null)
            {
                try
                {
                    File.Delete(temporaryPath);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    LoggingService.AddLog("Failed to remove a temporary configuration backup.", temporaryPath, ex);
                }
            }
        }

        // Pruning runs only after a successful write and outside the try, so the new backup counts
        // among the ten that are kept.
        PruneOldBackups();
        return true;
    }

    public string ReadBackup(ConfigurationBackupEntry backup)
    {
        ArgumentNullException.ThrowIfNull(backup);

        // Re-validate the selected name immediately before reading. This prevents a caller from
        // turning this specialized reader into a general file reader via a renamed path.
        if (Path.GetFileName(backup.FileName) != backup.FileName
            || !backup.FileName.StartsWith(BackupFilePrefix, StringComparison.Ordinal)
            || !backup.FileName.EndsWith(".pdm", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("The selected configuration backup is invalid.", nameof(backup));
        }

        // File errors are not caught here and propagate to the caller.
        return File.ReadAllText(Path.Combine(_directoryPath, backup.FileName));
    }

    private void PruneOldBackups()
    {
        // GetBackups lists newest first, so skipping the first ten leaves only older files to
        // delete; a failed delete is logged and the loop moves on to the next file.
        foreach (ConfigurationBackupEntry backup in GetBackups().Skip(RetainedBackupCount))
        {
            try
            {
                File.Delete(Path.Combine(_directoryPath, backup.FileName));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                LoggingService.AddLog("Failed to remove an expired configuration backup.", backup.FileName, ex);
            }
        }
    }

    private static ConfigurationBackupEntry? TryCreateEntry(string path)
    {
        string fileName = Path.GetFileName(path);
        // The prefix is 18 characters and the extension 4, so a name of 22 characters or fewer
        // cannot hold a timestamp and is rejected before slicing.
        if (fileName.Length <= BackupFilePrefix.Length + ".pdm".Length)
        {
            return null;
        }

        // The slice drops the prefix and the extension; for a name made by TryCreateBackup this
        // leaves the 23-character timestamp, a hyphen and the 32-digit GUID.
        string timestampPart = fileName[BackupFilePrefix.Length..^".pdm".Length];
        int guidSeparator = timestampPart.IndexOf('-');
        // A separator index of 0 or -1 rejects an empty timestamp or a name with no hyphen. Only
        // the text before the hyphen is parsed, and the universal styles give the result a zero
        // offset. The GUID part is not checked.
        if (guidSeparator <= 0 || !DateTimeOffset.TryParseExact(
                timestampPart[..guidSeparator],
                BackupTimestampFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out DateTimeOffset createdUtc))
        {
            return null;
        }

        return new ConfigurationBackupEntry(fileName, createdUtc);
    }
}
