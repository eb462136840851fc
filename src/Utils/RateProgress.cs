using System.Diagnostics;
using System.Numerics;

namespace BrameRen.Utils;

/// <summary>
/// Keeps the latest (current, max) reported by parallel workers and hands it on once per interval
/// with the rate per second since the start and the estimated time left, so the progress text is
/// not rebuilt for every file or buffer.
/// </summary>
public sealed class RateProgress<T> : IProgress<(T current, T max)>, IDisposable
    where T : struct, INumber<T>
{
    private readonly Action<T, T, double, TimeSpan> callback;
    private readonly Stopwatch stopwatch = Stopwatch.StartNew();
    private readonly Timer timer;
    private readonly Lock valueLock = new();
    private (T current, T max)? latest;
    private bool disposed;

    public RateProgress(TimeSpan interval, Action<T, T, double, TimeSpan> callback)
    {
        this.callback = callback;
        timer = new Timer(_ => Tick(), null, interval, interval);
    }

    public void Report((T current, T max) value)
    {
        lock (valueLock) latest = value;
    }

    private void Tick()
    {
        (T current, T max) value;
        lock (valueLock)
        {
            // Nothing is shown before the first report, and nothing after Dispose.
            if (disposed || latest is null) return;
            value = latest.Value;
        }

        var current = double.CreateSaturating(value.current);
        var remaining = double.CreateSaturating(value.max) - current;
        var rate = current / stopwatch.Elapsed.TotalSeconds;
        // Rate zero gives no estimate; TimeSpan.MaxValue stands for unknown and also caps
        // estimates too large for a TimeSpan.
        var secondsLeft = rate > 0 ? Math.Max(remaining, 0) / rate : double.PositiveInfinity;
        var timeLeft = secondsLeft < TimeSpan.MaxValue.TotalSeconds ? TimeSpan.FromSeconds(secondsLeft) : TimeSpan.MaxValue;
        callback(value.current, value.max, rate, timeLeft);
    }

    public void Dispose()
    {
        lock (valueLock)
        {
            if (disposed) return;
            disposed = true;
        }
        timer.Dispose();
    }
}
