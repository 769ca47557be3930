/*
 * Tests feed the meter timestamps in seconds together with cumulative byte counts. The rate is
 * taken across the samples left in the window, and stalling depends on how long the byte count has
 * stayed flat.
 */
using RenbeNia.Helpers;
using Xunit;

namespace RenbeNia.Tests;

public class DownloadSpeedMeterTests
{
    [Fact]
    public void Rate_is_averaged_over_the_window_and_needs_half_a_second()
    {
        var meter = new DownloadSpeedMeter(windowSeconds: 3, stallSeconds: 4);

        meter.Sample(0.0, 0);
        meter.Sample(0.2, 1_000_000);
        // Only 0.2 s lies between the two samples, which is under the half second the meter needs,
        // so it reports 0.
        Assert.Equal(0, meter.SpeedBytesPerSecond);

        meter.Sample(1.0, 2_000_000);
        // From 0 bytes at 0 s to 2,000,000 bytes at 1 s gives 2,000,000 bytes per second.
        Assert.Equal(2_000_000, meter.SpeedBytesPerSecond);

        // The 0 s and 0.2 s samples fall out of the 3 s window; the rate runs from the 1 s sample.
        meter.Sample(4.0, 8_000_000);
        // The window now holds the samples at 1 s and 4 s: (8,000,000 − 2,000,000) / 3 s =
        // 2,000,000.
        Assert.Equal(2_000_000, meter.SpeedBytesPerSecond);
    }

    [Fact]
    public void No_growth_for_the_stall_time_reads_as_stalled_with_zero_speed_until_reset()
    {
        var meter = new DownloadSpeedMeter(windowSeconds: 3, stallSeconds: 4);
        meter.Sample(0, 0);
        meter.Sample(1, 5_000_000);

        // The byte count last grew at 1 s, so 4.9 s is still short of the 4 s stall time, while
        // 5.0 s reaches it.
        meter.Sample(4.9, 5_000_000);
        Assert.False(meter.IsStalled);

        meter.Sample(5.0, 5_000_000);
        Assert.True(meter.IsStalled);
        Assert.Equal(0, meter.SpeedBytesPerSecond);

        meter.Reset();
        Assert.False(meter.IsStalled);
        meter.Sample(10, 0);
        meter.Sample(11, 1_000);
        Assert.Equal(1_000, meter.SpeedBytesPerSecond);
    }
}
