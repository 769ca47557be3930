namespace RenbeNia.Helpers;

/// <summary>
/// Windowed download-rate meter.
///
/// Keeps a ring of <c>(t, totalBytes)</c> samples and reports the rate across a time
/// window. It is a pure function of its inputs — no clock, no dispatcher — so it is
/// testable step by step. A single per-poll delta would report zero whenever one poll
/// interval fell between read operations; the window smooths that out.
/// </summary>
public sealed class DownloadSpeedMeter
{
    private readonly double _windowSeconds;
    private readonly double _stallSeconds;

    /// <summary>
    /// Oldest sample at the head; the rate is measured from the head to the newest sample.
    /// </summary>
    private readonly Queue<(double T, long Bytes)> _samples = new();
    private bool _started;
    private long _lastBytes;
    /// <summary>
    /// Time of the last sample where the byte total grew; drives IsStalled.
    /// </summary>
    private double _lastProgressT;

    /// <param name="windowSeconds">The longest a rate is averaged over.</param>
    /// <param name="stallSeconds">How long without new bytes before the download reads as stalled.</param>
    public DownloadSpeedMeter(double windowSeconds = 3.0,
                              double stallSeconds = 4.0)
    {
        _windowSeconds = windowSeconds;
        _stallSeconds = stallSeconds;
    }

    public double SpeedBytesPerSecond { get; private set; }

    public bool IsStalled { get; private set; }

    /// <summary>New chunk, new byte counter: forget the previous chunk's ring too.</summary>
    public void Reset()
    {
        _samples.Clear();
        _started = false;
        // _lastProgressT needs no reset because _started is false, so the next Sample overwrites
        // it.
        _lastBytes = 0;
        SpeedBytesPerSecond = 0;
        IsStalled = false;
    }

    /// <summary>
    /// Records a new sample at <paramref name="tSeconds"/> seconds (relative, monotonic)
    /// with the running total downloaded, and recomputes <see cref="SpeedBytesPerSecond"/>
    /// and <see cref="IsStalled"/>. Samples are evicted by window, not by number.
    /// </summary>
    public void Sample(double tSeconds, long totalBytes)
    {
        // The first sample counts as progress, so stall time runs from the first call rather than
        // from time zero.
        if (!_started)
        {
            _started = true;
            _lastBytes = totalBytes;
            _lastProgressT = tSeconds;
        }
        else if (totalBytes > _lastBytes)
        {
            _lastBytes = totalBytes;
            _lastProgressT = tSeconds;
        }

        // A total that goes down is still queued, but it does not count as progress; the Math.Max
        // below keeps the rate from going negative.
        _samples.Enqueue((tSeconds, totalBytes));

        // Evict everything older than the window, but never below two samples — two
        // samples are needed to compute a rate at all.
        while (_samples.Count > 2 && tSeconds - _samples.Peek().T > _windowSeconds)
        {
            _samples.Dequeue();
        }

        // Example: head (1.0s, 0 bytes), newest (3.0s, 4_000_000 bytes) gives 4_000_000 / 2.0 =
        // 2_000_000 B/s.
        if (_samples.Count >= 2)
        {
            var (t0, b0) = _samples.Peek();
            var elapsed = tSeconds - t0;

            // A sub-second span would report an exaggerated instantaneous rate, so report 0
            // until there is real elapsed time to measure against.
            SpeedBytesPerSecond = elapsed >= 0.5
                ? Math.Max(0, (totalBytes - b0) / elapsed)
                : 0;
        }
        else
        {
            SpeedBytesPerSecond = 0;
        }

        // With the defaults, 4 s or more with no growth in the byte total reads as stalled and
        // forces the speed to 0 even if the window still holds older growth.
        IsStalled = _started && (tSeconds - _lastProgressT) >= _stallSeconds;
        if (IsStalled)
        {
            SpeedBytesPerSecond = 0;
        }
    }
}
