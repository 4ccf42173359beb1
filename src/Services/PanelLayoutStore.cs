/*
 * Saves and restores one panel split as a fraction from 0 to 1, kept in a small JSON file in the
 * local application-data folder unless a path is given. Loading falls back to the default
 * fraction, with a log entry, when the file is missing, unreadable or holds an invalid value.
 * Saving an out-of-range fraction throws, but I/O and JSON failures while saving are only logged.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cortex.Services;

/// <summary>Persists resizable panel proportions.</summary>
public sealed class PanelLayoutStore
{
    private readonly string _path;
    private readonly double _defaultTopFraction;

    public PanelLayoutStore(string fileName, double defaultTopFraction, string? path = null)
    {
        // An invalid default is rejected here, so every fallback in LoadTopFraction returns a
        // valid fraction.
        if (!IsValidFraction(defaultTopFraction)) throw new ArgumentOutOfRangeException(nameof(defaultTopFraction));
        _defaultTopFraction = defaultTopFraction;
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "Cortex",
            fileName);
    }

    public double LoadTopFraction()
    {
        try
        {
            if (!File.Exists(_path))
                return _defaultTopFraction;
            var preferences = JsonSerializer.Deserialize<LayoutPreferences>(File.ReadAllText(_path));
            // TopFraction wins; ImportFraction is read only when TopFraction is absent, for
            // example when a file holds just {"ImportFraction":0.4}.
            var fraction = preferences?.TopFraction ?? preferences?.ImportFraction;
            if (!fraction.HasValue || !IsValidFraction(fraction.Value))
            {
                LoggingService.AddLog(
                    "Invalid panel layout preferences; using the default proportions.",
                    _path);
                return _defaultTopFraction;
            }
            return fraction.Value;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            LoggingService.AddLog(
                "Failed to load panel layout preferences; using the default proportions.",
                _path,
                ex);
            return _defaultTopFraction;
        }
    }

    public void SaveTopFraction(double fraction)
    {
        // Caller errors throw before any I/O, unlike the file errors below.
        if (!IsValidFraction(fraction))
            throw new ArgumentOutOfRangeException(
                nameof(fraction),
                "The top fraction must be finite and between zero and one.");
        try
        {
            // GetFullPath ensures that a bare file name yields a real directory instead of an
            // empty string, which CreateDirectory would reject.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            var json = JsonSerializer.Serialize(new LayoutPreferences
            {
                TopFraction = fraction
            });
            File.WriteAllText(_path, json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            LoggingService.AddLog(
                "Failed to save panel layout preferences.",
                _path,
                ex);
        }
    }

    private static bool IsValidFraction(double fraction)
    {
        // NaN and infinities fail IsFinite; 0 and 1 are both allowed.
        return double.IsFinite(fraction) && fraction >= 0 && fraction <= 1;
    }

    private sealed class LayoutPreferences
    {
        public double? TopFraction { get; set; }

        /// <summary>
        /// Saving only sets TopFraction, so this null property is left out of the JSON and written
        /// files contain just TopFraction.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? ImportFraction { get; set; }
    }
}
