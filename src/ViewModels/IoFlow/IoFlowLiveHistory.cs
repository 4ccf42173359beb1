/*
 * Keeps a rolling ten-second history of readings, stored at most once per 100 ms. Each Record call
 * prunes expired samples first, then turns non-finite values into null before appending.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Cortex.ViewModels.IoFlow;

public sealed class IoFlowLiveHistory
{
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan SampleInterval = TimeSpan.FromMilliseconds(100);

    private readonly List<IoFlowLiveSample> _samples = [];

    public IReadOnlyList<IoFlowLiveSample> Samples => _samples;

    /// <summary>
    /// Elapsed time since stopwatch timestamp 0, so it is monotonic and comparable with other
    /// timestamps taken this way.
    /// </summary>
    public static TimeSpan Now => Stopwatch.GetElapsedTime(0);

    public void Record(TimeSpan timestamp, double? value)
    {
        Prune(timestamp);
        // NaN or infinity is stored as a null gap.
        value = value is { } finite && double.IsFinite(finite) ? finite : null;
        // Last sample at 1.00 s: a call at 1.05 s is dropped, one at 1.10 s is kept. Earlier
        // timestamps are also dropped, which keeps the list in ascending order.
        if (_samples.Count > 0 && timestamp - _samples[^1].Timestamp < SampleInterval)
        {
            return;
        }

        _samples.Add(new IoFlowLiveSample(timestamp, value));
    }

    public void Prune(TimeSpan now)
    {
        // Relies on that ordering. At now = 12 s, the cutoff is 2 s. A result of -1 means every
        // sample is older.
        var firstVisible = _samples.FindIndex(sample => sample.Timestamp >= now - Window);
        if (firstVisible < 0)
        {
            _samples.Clear();
            return;
        }

        if (firstVisible > 0)
        {
            _samples.RemoveRange(0, firstVisible);
        }
    }

    public void Clear() => _samples.Clear();
}

public readonly record struct IoFlowLiveSample(TimeSpan Timestamp, double? Value);
